/*
 * Drives a running editor shared by the "Editor" collection through EditorFixture. Before each
 * test the constructor generates a fresh 2 by 2 chunk map and calls CloseScreens. The tests cover
 * the vertex layout of a new map, ray picking through PickedTriangle, and raising and lowering the
 * ground with mouse clicks sent by xdotool and with a gamepad made by VirtualGamePad. Changes that
 * take effect over later frames are awaited with _fixture.WaitFor.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Heightmap_Editor.Tests
{
    [Collection("Editor")]
    public class EditingTests
    {
        readonly EditorFixture _fixture;
        readonly HeightmapEditor _editor;

        public EditingTests(EditorFixture fixture)
        {
            _fixture = fixture;
            _editor = fixture.Editor;
            _fixture.GenerateNew(2, 2);
            _fixture.CloseScreens();
        }

        /// <summary>
        /// Highest and Lowest scan every vertex of every chunk, so they see an edit anywhere on the
        /// map; on the fresh flat map both give 0.
        /// </summary>
        float Highest()
        {
            return _editor.VertexChunks.SelectMany(chunk => chunk).Max(vertex => vertex.Position.Y);
        }

        float Lowest()
        {
            return _editor.VertexChunks.SelectMany(chunk => chunk).Min(vertex => vertex.Position.Y);
        }

        [Fact]
        public void NewMapLaysOutFlatWhiteChunks()
        {
            _fixture.GenerateNew(3, 2);
            HeightmapEditor.VertexPositionColorNormal[][] chunks = _editor.VertexChunks;
            // Chunks are numbered x + y * 3 and hold 65 by 65 vertices, one per unit, edges
            // included. Neighbours therefore repeat their shared edge: curx 64 of chunk 0 and curx
            // 0 of chunk 1 both sit at X 64.
            Assert.Equal(6, chunks.Length);
            for (int x = 0; x < 3; x++)
                for (int y = 0; y < 2; y++)
                    for (int curx = 0; curx < 65; curx++)
                        for (int cury = 0; cury < 65; cury++)
                        {
                            HeightmapEditor.VertexPositionColorNormal vertex = chunks[x + y * 3][curx + cury * 65];
                            // Z runs negative as y grows: vertex (0, 0) of chunk (1, 1), which is
                            // chunk index 4, is at (64, 0, -64).
                            Assert.Equal(new Vector3(x * 64 + curx, 0, -(y * 64 + cury)), vertex.Position);
                            Assert.Equal(Color.White, vertex.Color);
                        }
        }

        [Fact]
        public void PickingFindsThePointOnTheMapOrReportsAMiss()
        {
            List<int> chunks = new List<int> { 0, 1, 2, 3 };
            Vector3 point = Vector3.Zero;
            float distance;

            // The ray points straight down from 10 units above (70.5, -30.25), which lies on chunk
            // 1 of the flat map, so the hit is directly beneath it at height 0.
            bool hit = _fixture.Invoke(() => _editor.PickedTriangle(new Ray(new Vector3(70.5f, 10, -30.25f), Vector3.Down), ref point, out distance, chunks));
            Assert.True(hit);
            Assert.Equal(70.5f, point.X, 3);
            Assert.Equal(0f, point.Y, 3);
            Assert.Equal(-30.25f, point.Z, 3);

            bool miss = _fixture.Invoke(() => _editor.PickedTriangle(new Ray(new Vector3(70.5f, 10, -30.25f), Vector3.Up), ref point, out distance, chunks));
            Assert.False(miss);

            // A plateau on chunk 1 lies on the ray's line behind its start; the hit ahead on
            // chunk 0 still counts.
            bool hitBeforePlateau = _fixture.Invoke(() =>
            {
                foreach (int i in Enumerable.Range(0, 65 * 65))
                    _editor.VertexChunks[1][i].Position.Y = 20;
                // Traced: the ray drops one unit for each unit of X, so from height 10 at X 60 it
                // reaches 0 at X 50 on chunk 0. Followed backwards, its line reaches the plateau
                // height of 20 at X 70, on chunk 1.
                Ray ray = new Ray(new Vector3(60, 10, -32.5f), Vector3.Normalize(new Vector3(-1, -1, 0)));
                return _editor.PickedTriangle(ray, ref point, out distance, new List<int> { 0, 1 });
            });
            Assert.True(hitBeforePlateau);
            Assert.Equal(50f, point.X, 3);
        }

        [Fact]
        public void MouseButtonsRaiseAndLowerTheGroundUnderTheRing()
        {
            // Focuses the editor window and puts the pointer at 400, 400 inside it, so that the
            // clicks below land on the map.
            EditorFixture.Xdotool("search", "--name", "Heightmap Editor", "windowfocus", "--sync", "mousemove", "--window", "%1", "400", "400");

            // In X11, button 1 is the left button and button 3 the right. Each is held until the
            // ground passes half a unit and is then let go.
            EditorFixture.Xdotool("mousedown", "1");
            _fixture.WaitFor(() => Highest() > 0.5f, "ground raised");
            EditorFixture.Xdotool("mouseup", "1");

            EditorFixture.Xdotool("mousedown", "3");
            _fixture.WaitFor(() => Lowest() < -0.5f, "ground lowered");
            EditorFixture.Xdotool("mouseup", "3");
        }

        [Fact]
        public void GamepadTriggersRaiseAndLowerTheGroundUnderTheCrosshair()
        {
            // The finally block disposes the pad through Invoke, so the virtual device is detached
            // even when an assert fails.
            VirtualGamePad pad = _fixture.Invoke(() => new VirtualGamePad());
            try
            {
                _fixture.WaitFor(() => GamePad.GetState(PlayerIndex.One).IsConnected, "the gamepad connected");

                // Pressing the left stick switches the editor to the gamepad.
                _fixture.Invoke(() => pad.SetButton(VirtualGamePad.LeftStick, true));
                _fixture.WaitFor(() => _editor.UseGamepad, "gamepad mode");
                _fixture.Invoke(() => pad.SetButton(VirtualGamePad.LeftStick, false));

                // A trigger is released at short.MinValue, not at 0, so each press ends by setting
                // the axis back to MinValue.
                _fixture.Invoke(() => pad.SetAxis(VirtualGamePad.LeftTrigger, short.MaxValue));
                _fixture.WaitFor(() => Highest() > 0.5f, "ground raised");
                _fixture.Invoke(() => pad.SetAxis(VirtualGamePad.LeftTrigger, short.MinValue));

                _fixture.Invoke(() => pad.SetAxis(VirtualGamePad.RightTrigger, short.MaxValue));
                _fixture.WaitFor(() => Lowest() < -0.5f, "ground lowered");
                _fixture.Invoke(() => pad.SetAxis(VirtualGamePad.RightTrigger, short.MinValue));

                // Panned to the far corner, the brush reaches past two edges of the map. The vertex
                // checked is (127, -127), one step inside the corner.
                _fixture.Invoke(() => pad.SetAxis(VirtualGamePad.LeftX, short.MinValue));
                _fixture.Invoke(() => pad.SetAxis(VirtualGamePad.LeftY, short.MaxValue));
                _fixture.Invoke(() => pad.SetAxis(VirtualGamePad.LeftTrigger, short.MaxValue));
                // Chunk 3 is (1, 1) on the 2 by 2 map, and index 63 * 65 + 63 is curx 63, cury 63.
                // That puts the vertex at (64 + 63, 0, -(64 + 63)).
                _fixture.WaitFor(() => _editor.VertexChunks[3][63 * 65 + 63].Position.Y > 0.5f, "ground raised at the corner");
                _fixture.Invoke(() => pad.SetAxis(VirtualGamePad.LeftTrigger, short.MinValue));

                // F4 returns to the keyboard.
                EditorFixture.Xdotool("search", "--name", "Heightmap Editor", "windowfocus", "--sync", "keydown", "F4");
                _fixture.WaitFor(() => !_editor.UseGamepad, "keyboard mode");
                EditorFixture.Xdotool("keyup", "F4");
            }
            finally
            {
                _fixture.Invoke(() => pad.Dispose());
            }
        }

        /// <summary>
        /// A gamepad made with SDL's virtual joystick, in the SDL library that MonoGame loaded.
        /// </summary>
        sealed class VirtualGamePad : IDisposable
        {
            /// <summary>
            /// Axis and button numbers follow SDL's game controller order: left stick X and Y, left
            /// and right trigger, and the left stick press.
            /// </summary>
            public const int LeftX = 0, LeftY = 1, LeftTrigger = 4, RightTrigger = 5, LeftStick = 7;

            delegate int AttachVirtual(int type, int axes, int buttons, int hats);
            delegate IntPtr Open(int deviceIndex);
            delegate int SetVirtualAxis(IntPtr joystick, int axis, short value);
            delegate int SetVirtualButton(IntPtr joystick, int button, byte value);
            delegate void Close(IntPtr joystick);
            delegate int DetachVirtual(int deviceIndex);

            readonly IntPtr _library;
            readonly int _deviceIndex;
            readonly IntPtr _joystick;

            public VirtualGamePad()
            {
                _library = NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "runtimes", "linux-x64", "native", "libSDL2-2.0.so.0"));
                // Type 1 is SDL_JOYSTICK_TYPE_GAMECONTROLLER: 6 axes and 15 buttons in SDL's
                // game controller order, which SDL maps as a gamepad by itself.
                _deviceIndex = Function<AttachVirtual>("SDL_JoystickAttachVirtual")(1, 6, 15, 0);
                // A negative index means SDL could not attach the device, and a null handle below
                // means it could not open it.
                Assert.True(_deviceIndex >= 0);
                _joystick = Function<Open>("SDL_JoystickOpen")(_deviceIndex);
                Assert.NotEqual(IntPtr.Zero, _joystick);
                // Virtual axes start at 0, the middle of the short range, which would read as a
                // half-pressed trigger. Both triggers are set to MinValue so the pad starts idle.
                SetAxis(LeftTrigger, short.MinValue);
                SetAxis(RightTrigger, short.MinValue);
            }

            T Function<T>(string name)
            {
                return Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_library, name));
            }

            public void SetAxis(int axis, short value)
            {
                // SDL returns 0 on success, so a failed set fails the test.
                Assert.Equal(0, Function<SetVirtualAxis>("SDL_JoystickSetVirtualAxis")(_joystick, axis, value));
            }

            public void SetButton(int button, bool pressed)
            {
                Assert.Equal(0, Function<SetVirtualButton>("SDL_JoystickSetVirtualButton")(_joystick, button, (byte)(pressed ? 1 : 0)));
            }

            public void Dispose()
            {
                // The handle is closed before the device is detached, the reverse of the order in
                // which they were made.
                Function<Close>("SDL_JoystickClose")(_joystick);
                Function<DetachVirtual>("SDL_JoystickDetachVirtual")(_deviceIndex);
            }
        }
    }
}
