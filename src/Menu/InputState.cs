using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Heightmap_Editor.Menu
{
    /// <summary>
    /// The keyboard and gamepad of this frame and the last one, read once a frame by the
    /// ScreenManager and handed to the topmost screen.
    /// </summary>
    public class InputState
    {
        KeyboardState _currentKeyboardState;
        public KeyboardState CurrentKeyboardState
        {
            get { return _currentKeyboardState; }
            set { _currentKeyboardState = value; }
        }
        KeyboardState _lastKeyboardState;
        public KeyboardState LastKeyboardState
        {
            get { return _lastKeyboardState; }
            set { _lastKeyboardState = value; }
        }
        GamePadState _currentGamePadState;
        public GamePadState CurrentGamePadState
        {
            get { return _currentGamePadState; }
            set { _currentGamePadState = value; }
        }
        GamePadState _lastGamePadState;
        public GamePadState LastGamePadState
        {
            get { return _lastGamePadState; }
            set { _lastGamePadState = value; }
        }

        public void Update()
        {
            LastKeyboardState = CurrentKeyboardState;
            LastGamePadState = CurrentGamePadState;
            CurrentKeyboardState = Keyboard.GetState();
            CurrentGamePadState = GamePad.GetState(PlayerIndex.One);
        }

        /// <summary>
        /// True only on the frame the key goes down.
        /// </summary>
        public bool IsNewKeyPress(Keys key)
        {
            return CurrentKeyboardState.IsKeyDown(key) && LastKeyboardState.IsKeyUp(key);
        }

        /// <summary>
        /// True only on the frame the button goes down.
        /// </summary>
        public bool IsNewButtonPress(Buttons button)
        {
            return CurrentGamePadState.IsButtonDown(button) && LastGamePadState.IsButtonUp(button);
        }
    }
}
