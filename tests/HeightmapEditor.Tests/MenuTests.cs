/*
 * Tests the menu screens in the one editor that every test in the "Editor" collection shares, so a
 * map, LOD setting or screen left by one test is still there for the next. Each test opens screens
 * through the screen manager on the game thread, feeds them keys with Press, and then waits frame
 * by frame for the editor's state to change.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Heightmap_Editor.Menu;
using Heightmap_Editor.Menu.Screens;
using Xunit;

namespace Heightmap_Editor.Tests
{
    [Collection("Editor")]
    public class MenuTests
    {
        readonly EditorFixture _fixture;
        readonly ScreenManager _screenManager;

        public MenuTests(EditorFixture fixture)
        {
            _fixture = fixture;
            _screenManager = fixture.Editor._screenManager;
            // Every test starts with no screen open, whatever the previous test left behind.
            _fixture.CloseScreens();
        }

        /// <summary>
        /// Hands the screen each key as a new press, on the game thread. This holds the picking
        /// lock, as a map that New Map generates must not be replaced under a picking thread
        /// that the test's quick presses leave running.
        /// </summary>
        void Press(GameScreen screen, params Keys[] keys)
        {
            _fixture.Invoke(() =>
            {
                lock (_fixture.Editor._getTriangleLock)
                    foreach (Keys key in keys)
                    {
                        // A fresh InputState holds only this key as pressed, so the screen sees
                        // each key as a new press, even when the same key repeats.
                        InputState input = new InputState();
                        input.CurrentKeyboardState = new KeyboardState(key);
                        screen.HandleInput(input);
                    }
            });
        }

        void Open(GameScreen screen, params Keys[] keys)
        {
            // The screen is added in one frame and its keys are handled in a later one.
            _fixture.Invoke(() => _screenManager.AddScreen(screen, PlayerIndex.One));
            Press(screen, keys);
        }

        void WaitForNoScreen()
        {
            _fixture.WaitFor(() => !_screenManager.GetScreens().Any(), "every screen closed");
        }

        [Fact]
        public void MainMenuNewMapOpensNewMap()
        {
            // Enter on the main menu's first entry opens NewMap on top of it, so NewMap is the
            // last screen in the list.
            Open(new MainMenu(), Keys.Enter);
            Assert.IsType<NewMap>(_fixture.Invoke(() => _screenManager.GetScreens().Last()));
        }

        [Fact]
        public void NewMapGeneratesTheChosenSizeAndClosesEveryScreen()
        {
            // Right widens Width from 2 to 3; Up wraps round from Width to Generate Map.
            Open(new MainMenu());
            Open(new NewMap(), Keys.Right, Keys.Up, Keys.Enter);
            WaitForNoScreen();
            Assert.Equal(3, _fixture.Editor.TerrainWidth);
            Assert.Equal(2, _fixture.Editor.TerrainHeight);
            // Three by two gives six chunks.
            Assert.Equal(6, _fixture.Editor.VertexChunks.Length);
        }

        [Fact]
        public void SpinnerNeverGoesBelowOne()
        {
            // Three Lefts would take Height from 2 to -1, but it stops at 1; Enter after the
            // second Down generates the map.
            Open(new NewMap(), Keys.Down, Keys.Left, Keys.Left, Keys.Left, Keys.Down, Keys.Enter);
            WaitForNoScreen();
            Assert.Equal(1, _fixture.Editor.TerrainHeight);
        }

        [Fact]
        public void EscapeClosesTheScreen()
        {
            Settings settings = new Settings();
            Open(settings, Keys.Escape);
            // IsExiting is already set as soon as the press returns, before the manager removes
            // the screen.
            Assert.True(settings.IsExiting);
            WaitForNoScreen();
        }

        [Fact]
        public void SettingsFlips2LodAndRecolorsTheCentre()
        {
            // On an 8x8 map the band runs from 128 to 384; more than 64 inside it is green.
            _fixture.GenerateNew(8, 8);
            // Takes the first vertex of the chunk that holds the point, with eight chunks to a
            // row: (256, 256) gives chunk 4 + 4 * 8 = 36.
            Func<int, int, Color> colorAt = (x, y) => _fixture.Editor.VertexChunks[x / 64 + y / 64 * 8][0].Color;

            Settings settings = new Settings();
            Open(settings, Keys.Enter);
            // LOD2Enabled changes during the press itself, but the colours follow later, so they
            // are awaited.
            Assert.True(_fixture.Editor.LOD2Enabled);
            // The corner at 384 is the last vertex the thread colours.
            _fixture.WaitFor(() => colorAt(384, 384) == Color.Yellow, "the band coloured");
            _fixture.Invoke(() =>
            {
                Assert.Equal(Color.Green, colorAt(256, 256));
                Assert.Equal(Color.Yellow, colorAt(128, 128));
                Assert.Equal(Color.White, colorAt(64, 64));
            });

            // A second Enter turns 2 LOD off again, which also leaves the shared editor as it was
            // before.
            Press(settings, Keys.Enter);
            Assert.False(_fixture.Editor.LOD2Enabled);
            _fixture.WaitFor(() => colorAt(384, 384) == Color.White, "the band white again");
            _fixture.Invoke(() =>
            {
                Assert.Equal(Color.White, colorAt(256, 256));
                Assert.Equal(Color.White, colorAt(128, 128));
            });
        }

        [Fact]
        public void ProgressBarShowsPercentAndABarPerFourPercent()
        {
            MenuProgressBar bar = new MenuProgressBar(10);
            new ProgressScreen(bar).Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(0.1)), false, false);
            // Ten percent at one bar per four percent is 2.5, which shows as three bars.
            Assert.Equal("10%\n|||", bar.Text);
        }

        /// <summary>
        /// A bare MenuScreen that holds only the bar, so its Update can run without the screen
        /// manager.
        /// </summary>
        class ProgressScreen : MenuScreen
        {
            public ProgressScreen(MenuProgressBar bar)
                : base("Progress")
            {
                MenuWidgets.Add(bar);
            }
        }
    }
}
