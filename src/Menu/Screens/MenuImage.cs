/*
 * Shows a texture as a menu widget with no text, stretched to a 150 by 150 square whose top-left
 * corner is the given position. It reports a height of 160 for layout.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Heightmap_Editor.Menu.Screens
{
    class MenuImage : MenuWidget
    {
        public Texture2D Texture
        {
            get { return _texture; }
            set { _texture = value; }
        }
        Texture2D _texture;

        public MenuImage(Texture2D texture)
            : base("")
        {
            Texture = texture;
        }

        public override void Draw(MenuScreen screen, Vector2 position, GameTime gameTime)
        {
            screen.ScreenManager.SpriteBatch.Draw(Texture, new Rectangle((int)position.X, (int)position.Y, 150, 150),
                Color.White);
        }

        public override int GetHeight(MenuScreen screen)
        {
            // The 150-pixel image plus 10 pixels of spacing below it.
            return 160;
        }
    }
}
