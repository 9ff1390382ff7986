/*
 * Builds the root menu of three entries. New Map and Settings push their screen on top for the
 * player in the event, which then takes the input while this menu stays beneath it, and Exit ends
 * the game.
 */
using GameStateManagement;

namespace Heightmap_Editor.Menu.Screens
{
    /// <summary>
    /// Screen shown at start and on Tab or gamepad Start: opens New Map or Settings, or ends the
    /// program.
    /// </summary>
    class MainMenu : MenuScreen
    {
        public MainMenu() : base("Heightmap Editor")
        {
            MenuEntry newMap = new MenuEntry("New Map");
            MenuEntry settings = new MenuEntry("Settings");
            MenuEntry exit = new MenuEntry("Exit");

            newMap.Selected += newMap_Selected;
            settings.Selected += settings_Selected;
            exit.Selected += exit_Selected;

            // The order they are added in is the order they are drawn in and the order Up and Down
            // step through.
            MenuEntries.Add(newMap);
            MenuEntries.Add(settings);
            MenuEntries.Add(exit);
        }

        void newMap_Selected(object sender, PlayerIndexEventArgs e)
        {
            ScreenManager.AddScreen(new NewMap(), e.PlayerIndex);
        }

        void settings_Selected(object sender, PlayerIndexEventArgs e)
        {
            ScreenManager.AddScreen(new Settings(), e.PlayerIndex);
        }

        void exit_Selected(object sender, PlayerIndexEventArgs e)
        {
            ScreenManager.Game.Exit();
        }
    }
}
