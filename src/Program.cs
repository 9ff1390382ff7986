using System;

namespace Heightmap_Editor
{
    /// <summary>
    /// The entry point: creates the editor and runs it.
    /// </summary>
    public static class Program
    {
        [STAThread]
        static void Main()
        {
            using (HeightmapEditor game = new HeightmapEditor())
                game.Run();
        }
    }
}
