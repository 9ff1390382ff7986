using System;
using Microsoft.Xna.Framework;

namespace Heightmap_Editor.Menu
{
    /// <summary>
    /// A layer of the menu that the ScreenManager updates and draws. It fades in when added,
    /// fades out while another screen covers it, and fades out for good after ExitScreen.
    /// </summary>
    public abstract class GameScreen
    {
        #region Properties

        ScreenManager _screenManager;
        public ScreenManager ScreenManager
        {
            get { return _screenManager; }
            internal set { _screenManager = value; }
        }

        PlayerIndex _controllingPlayer;
        public PlayerIndex ControllingPlayer
        {
            get { return _controllingPlayer; }
            internal set { _controllingPlayer = value; }
        }

        /// <summary>
        /// 1 when fully hidden, 0 when fully shown.
        /// </summary>
        float _transitionPosition = 1;

        /// <summary>
        /// 0 when hidden, 255 when fully shown.
        /// </summary>
        public byte TransitionAlpha
        {
            get { return (byte)(255 - _transitionPosition * 255); }
        }

        bool _isExiting;
        public bool IsExiting
        {
            get { return _isExiting; }
        }

        /// <summary>
        /// True once an exiting screen has faded out completely.
        /// </summary>
        public bool IsClosed
        {
            get { return _isExiting && _transitionPosition >= 1; }
        }

        #endregion

        /// <summary>
        /// Seconds a full fade in or out takes.
        /// </summary>
        const float TransitionSeconds = 0.25f;

        public virtual void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            float delta = (float)gameTime.ElapsedGameTime.TotalSeconds / TransitionSeconds;
            if (_isExiting || coveredByOtherScreen)
                _transitionPosition = Math.Min(_transitionPosition + delta, 1);
            else
                _transitionPosition = Math.Max(_transitionPosition - delta, 0);
        }

        /// <summary>
        /// Called only on the topmost screen.
        /// </summary>
        public virtual void HandleInput(InputState input)
        {
        }

        public virtual void Draw(GameTime gameTime)
        {
        }

        /// <summary>
        /// Fades the screen out; the ScreenManager removes it once it is gone.
        /// </summary>
        public void ExitScreen()
        {
            _isExiting = true;
        }
    }
}
