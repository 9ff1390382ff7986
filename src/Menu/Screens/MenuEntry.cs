/*
 * A single menu line that holds its text, raises Selected when chosen, and keeps a fade value that
 * Update moves toward 1 while selected and toward 0 otherwise. Draw renders the text in yellow
 * when selected and white otherwise, with the owning screen's transition alpha. A selected line
 * gets a ">" prefix and is shifted left by that prefix's width. GetHeight reports one font line.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using GameStateManagement;


namespace Heightmap_Editor.Menu.Screens
{
    class MenuEntry
    {
        #region Properties

        string text;
        public string Text
        {
            get { return text; }
            set { text = value; }
        }

        /// <summary>
        /// Kept between 0 and 1 by the clamps in Update.
        /// </summary>
        float selectionFade;

        #endregion

        #region Events

        public event EventHandler<PlayerIndexEventArgs> Selected;

        /// <summary>
        /// Passes the choosing player's index to every Selected handler; the null check skips the
        /// call when no handler is attached.
        /// </summary>
        protected internal virtual void OnSelectEntry(PlayerIndex playerIndex)
        {
            if (Selected != null)
                Selected(this, new PlayerIndexEventArgs(playerIndex));
        }

        #endregion

        #region Initialization

        public MenuEntry(string text)
        {
            this.text = text;
        }

        #endregion

        public virtual void Update(MenuScreen screen, bool isSelected,
                                                   GameTime gameTime)
        {
            // When the menu entry is selected, slowly fade it in.
            // Otherwise fade it back out.
            float fadeSpeed = (float)gameTime.ElapsedGameTime.TotalSeconds * 4;

            // At 4 units per second, a full fade from 0 to 1 takes 0.25 s; a 16 ms frame adds
            // 0.064. Min and Max keep the value inside 0 to 1.
            if (isSelected)
                selectionFade = Math.Min(selectionFade + fadeSpeed, 1);
            else
                selectionFade = Math.Max(selectionFade - fadeSpeed, 0);
        }
        
        public virtual void Draw(MenuScreen screen, Vector2 position,
                                                    bool isSelected,
                                                    GameTime gameTime)
        {
            // Draw the selected entry in yellow, otherwise white.
            Color color = isSelected ? Color.Yellow : Color.White;

            float scale = 1;

            // Keeps the chosen RGB but takes its alpha from the screen's TransitionAlpha, so
            // entries fade along with screen transitions.
            color = new Color(color.R, color.G, color.B, screen.TransitionAlpha);

            // Draw text, centered on the middle of each line.
            ScreenManager screenManager = screen.ScreenManager;
            SpriteBatch spriteBatch = screenManager.SpriteBatch;
            SpriteFont font = screenManager.Font;

            // The origin sits half a line down, so position.Y marks the vertical middle of the
            // line while position.X is its left edge.
            Vector2 origin = new Vector2(0, font.LineSpacing / 2);

            // Moving left by the width of ">" keeps the entry's own text at the same X whether or
            // not the prefix is shown.
            if (isSelected)
                position.X -= font.MeasureString(">").X;

            spriteBatch.DrawString(font, (isSelected) ? ">" + text : text, position, color, 0,
                                   origin, scale, SpriteEffects.None, 0);
        }

        public virtual int GetHeight(MenuScreen screen)
        {
            return screen.ScreenManager.Font.LineSpacing;
        }

    }
}
