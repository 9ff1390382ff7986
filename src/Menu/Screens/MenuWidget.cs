using Microsoft.Xna.Framework;

namespace Heightmap_Editor.Menu.Screens
{
    /// <summary>
    /// A line under the menu entries that cannot be selected.
    /// </summary>
    class MenuWidget : MenuEntry
    {
        public MenuWidget(string text)
            : base(text)
        {
        }

        public virtual void Update(MenuScreen screen, GameTime gameTime)
        {
            base.Update(screen, false, gameTime);
        }

        public virtual void Draw(MenuScreen screen, Vector2 position, GameTime gameTime)
        {
            base.Draw(screen, position, false, gameTime);
        }
    }
}
