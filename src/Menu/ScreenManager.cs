using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Heightmap_Editor.Menu
{
    /// <summary>
    /// Holds the stack of menu screens: reads the input once a frame for the topmost screen,
    /// updates and draws every screen, and removes those that have finished closing.
    /// </summary>
    public class ScreenManager : DrawableGameComponent
    {
        #region Fields

        List<GameScreen> _screens = new List<GameScreen>();
        InputState _input = new InputState();

        SpriteBatch _spriteBatch;
        public SpriteBatch SpriteBatch
        {
            get { return _spriteBatch; }
        }

        SpriteFont _font;
        public SpriteFont Font
        {
            get { return _font; }
        }

        Texture2D _blankTexture;

        #endregion

        public ScreenManager(Game game)
            : base(game)
        {
        }

        protected override void LoadContent()
        {
            _spriteBatch = new SpriteBatch(GraphicsDevice);
            _font = Game.Content.Load<SpriteFont>("Verdana");
            _blankTexture = new Texture2D(GraphicsDevice, 1, 1);
            _blankTexture.SetData(new Color[] { Color.White });
        }

        public override void Update(GameTime gameTime)
        {
            _input.Update();

            // Screens may add or exit screens while they update, so this walks a copy, top first.
            List<GameScreen> screens = new List<GameScreen>(_screens);
            bool otherScreenHasFocus = false;
            bool coveredByOtherScreen = false;
            for (int i = screens.Count - 1; i >= 0; i--)
            {
                GameScreen screen = screens[i];
                screen.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
                if (screen.IsClosed)
                    _screens.Remove(screen);
                else if (!screen.IsExiting)
                {
                    if (!otherScreenHasFocus)
                    {
                        screen.HandleInput(_input);
                        otherScreenHasFocus = true;
                    }
                    coveredByOtherScreen = true;
                }
            }
        }

        public override void Draw(GameTime gameTime)
        {
            foreach (GameScreen screen in _screens)
                screen.Draw(gameTime);
        }

        public void AddScreen(GameScreen screen, PlayerIndex controllingPlayer)
        {
            screen.ScreenManager = this;
            screen.ControllingPlayer = controllingPlayer;
            _screens.Add(screen);
        }

        /// <summary>
        /// A copy, so that callers may exit screens while they loop over it.
        /// </summary>
        public GameScreen[] GetScreens()
        {
            return _screens.ToArray();
        }

        /// <summary>
        /// Darkens what has been drawn so far, so that the menus stand out over it.
        /// </summary>
        public void FadeBackBufferToBlack()
        {
            _spriteBatch.Begin();
            _spriteBatch.Draw(_blankTexture, GraphicsDevice.Viewport.Bounds, Color.Black * 0.6f);
            _spriteBatch.End();
        }
    }
}
