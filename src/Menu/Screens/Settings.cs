using GameStateManagement;

namespace Heightmap_Editor.Menu.Screens
{
    /// <summary>
    /// Screen opened by R, gamepad Back or the main menu: switches 2 LOD on and off.
    /// </summary>
    class Settings : MenuScreen
    {
        MenuEntry lod2 = new MenuEntry("");

        public Settings() : base("Settings")
        {
            lod2.Text = Lod2Text();
            lod2.Selected += lod2_Selected;
            MenuEntries.Add(lod2);
        }

        string Lod2Text()
        {
            return "2 LOD: " + (HeightmapEditor.Instance.LOD2Enabled ? "On" : "Off");
        }

        void lod2_Selected(object sender, PlayerIndexEventArgs e)
        {
            HeightmapEditor.Instance.Enable2LOD(!HeightmapEditor.Instance.LOD2Enabled);
            lod2.Text = Lod2Text();
        }
    }
}
