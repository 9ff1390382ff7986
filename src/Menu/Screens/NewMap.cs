/*
 * A menu screen with width and height spinners, a size label and a "Generate Map" entry. Each
 * Update rewrites the label from the spinners, at 64 per spinner step. Choosing "Generate Map"
 * creates a map of the chosen size, enables movement, and calls ExitScreen on this screen and then
 * on every screen the screen manager returns.
 */
using GameStateManagement;
using Microsoft.Xna.Framework;

namespace Heightmap_Editor.Menu.Screens
{
    class NewMap : MenuScreen
    {
        MenuWidget resolution;
        MenuSpinner sizeX = new MenuSpinner("Width:  ", 2);
        MenuSpinner sizeY = new MenuSpinner("Height: ", 2);

        public NewMap() : base("New Map")
        {
            MenuEntry create = new MenuEntry("Generate Map");
            resolution = new MenuWidget("Resolution: ");

            create.Selected += create_Selected;

            MenuEntries.Add(sizeX);
            MenuEntries.Add(sizeY);
            MenuEntries.Add(create);
            MenuWidgets.Add(resolution);
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // Example: width 2 and height 3 give "Size: 128x192". This text replaces the
            // "Resolution: " set in the constructor on the first update.
            resolution.Text = "Size: " + sizeX.Selection * 64 + "x" + sizeY.Selection * 64;
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
        }

        void create_Selected(object sender, PlayerIndexEventArgs e)
        {
            // Passes the raw spinner counts, not the multiples of 64 shown in the label.
            HeightmapEditor.Instance.GenerateNew(sizeX.Selection, sizeY.Selection);
            HeightmapEditor.Instance.MoveEnabling(true);

            ExitScreen();
            // Runs after this screen's own ExitScreen, so this screen may be asked to exit again
            // if the manager still lists it.
            foreach (MenuScreen screen in HeightmapEditor.Instance._screenManager.GetScreens())
            {
                screen.ExitScreen();
            }
        }

    }
}
