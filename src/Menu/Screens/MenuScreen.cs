/*
 * Draws and drives a titled list of selectable entries with unselectable widgets below them, for
 * subclasses that fill MenuEntries and MenuWidgets in their constructors. The ScreenManager passes
 * HandleInput to the topmost screen only; it moves _selectedEntry, turns a selected spinner, and
 * raises the chosen entry's selection for ControllingPlayer. Update advances the base fade and
 * then ticks every entry, telling each whether it is the selected one. Draw puts the title and
 * then all entries and widgets down one column, inside a single SpriteBatch pass.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Heightmap_Editor.Menu.Screens
{
    /// <summary>
    /// A screen with a title, a list of entries to choose from and widgets under them.
    /// </summary>
    class MenuScreen : GameScreen
    {
        #region Fields

        string _menuTitle;
        /// <summary>
        /// This indexes _menuEntries only, so widgets never take part in the selection.
        /// </summary>
        int _selectedEntry = 0;

        List<MenuEntry> _menuEntries = new List<MenuEntry>();
        protected IList<MenuEntry> MenuEntries
        {
            get { return _menuEntries; }
        }

        List<MenuWidget> _menuWidgets = new List<MenuWidget>();
        protected IList<MenuWidget> MenuWidgets
        {
            get { return _menuWidgets; }
        }

        #endregion

        public MenuScreen(string menuTitle)
        {
            _menuTitle = menuTitle;
        }

        #region Handle Input

        /// <summary>
        /// Up and down move the selection and wrap round, left and right turn a spinner, Enter
        /// or Space chooses the entry and Escape closes the screen.
        /// </summary>
        public override void HandleInput(InputState input)
        {
            if (input.IsNewKeyPress(Keys.Up) || input.IsNewButtonPress(Buttons.DPadUp)
                || input.IsNewButtonPress(Buttons.LeftThumbstickUp))
            {
                // Selection wraps: with three entries, Up at 0 gives -1 and then 2, and Down at 2
                // gives 3 and then 0.
                _selectedEntry--;
                if (_selectedEntry < 0)
                    _selectedEntry = _menuEntries.Count - 1;
            }

            if (input.IsNewKeyPress(Keys.Down) || input.IsNewButtonPress(Buttons.DPadDown)
                || input.IsNewButtonPress(Buttons.LeftThumbstickDown))
            {
                _selectedEntry++;
                if (_selectedEntry >= _menuEntries.Count)
                    _selectedEntry = 0;
            }

            // The spinner is looked up after the moves above, so Left and Right act on the entry
            // selected as of this frame; entries that are not a MenuSpinner ignore them.
            MenuSpinner spinner = _menuEntries[_selectedEntry] as MenuSpinner;
            if (spinner != null)
            {
                if (input.IsNewKeyPress(Keys.Left) || input.IsNewButtonPress(Buttons.DPadLeft))
                    spinner.Decrease();
                if (input.IsNewKeyPress(Keys.Right) || input.IsNewButtonPress(Buttons.DPadRight))
                    spinner.Increase();
            }

            // Because of the else, a frame that both chooses an entry and presses Escape only
            // chooses.
            if (input.IsNewKeyPress(Keys.Enter) || input.IsNewKeyPress(Keys.Space)
                || input.IsNewButtonPress(Buttons.A))
                _menuEntries[_selectedEntry].OnSelectEntry(ControllingPlayer);
            else if (input.IsNewKeyPress(Keys.Escape) || input.IsNewButtonPress(Buttons.B))
                ExitScreen();
        }

        #endregion

        #region Update and Draw

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // Only the entry at _selectedEntry is updated as selected; widgets go through their
            // own Update, which always passes false.
            for (int i = 0; i < _menuEntries.Count; i++)
                _menuEntries[i].Update(this, i == _selectedEntry, gameTime);
            foreach (MenuWidget widget in _menuWidgets)
                widget.Update(this, gameTime);
        }

        public override void Draw(GameTime gameTime)
        {
            SpriteBatch spriteBatch = ScreenManager.SpriteBatch;
            SpriteFont font = ScreenManager.Font;

            // Entry colours carry the transition alpha as a straight (not premultiplied) alpha.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);

            Vector2 titleSize = font.MeasureString(_menuTitle);
            // The title is centred across the viewport: a 200-pixel-wide title in an 800-pixel
            // viewport starts at x 300, 80 pixels from the top.
            Vector2 titlePosition = new Vector2((ScreenManager.GraphicsDevice.Viewport.Width - titleSize.X) / 2, 80);
            spriteBatch.DrawString(font, _menuTitle, titlePosition, new Color(Color.Orange.R, Color.Orange.G, Color.Orange.B, TransitionAlpha));

            // Entries and widgets are stacked down a column, each as tall as its GetHeight.
            Vector2 position = new Vector2(ScreenManager.GraphicsDevice.Viewport.Width / 3, 175);
            for (int i = 0; i < _menuEntries.Count; i++)
            {
                // Widgets continue the same column straight after the last entry, so adding an
                // entry pushes every widget down by its height.
                _menuEntries[i].Draw(this, position, i == _selectedEntry, gameTime);
                position.Y += _menuEntries[i].GetHeight(this);
            }
            foreach (MenuWidget widget in _menuWidgets)
            {
                widget.Draw(this, position, gameTime);
                position.Y += widget.GetHeight(this);
            }

            spriteBatch.End();
        }

        #endregion
    }
}
