/*
 * Shows progress as two lines of widget text: a rounded percentage, then a bar of "|" characters.
 * Update rebuilds both lines before the base update runs.
 */
using Microsoft.Xna.Framework;

namespace Heightmap_Editor.Menu.Screens
{
    class MenuProgressBar : MenuWidget
    {
        public float Progress
        {
            get { return _progress; }
            set { _progress = value; }
        }
        float _progress = 0;

        public MenuProgressBar(float progress) : base("0%")
        {
            _progress = progress;
        }

        public override void Update(MenuScreen screen, GameTime gameTime)
        {
            // Example: a progress of 10 gives "10%\n", then the loop runs for i = 0, 4 and 8,
            // adding "|||". A progress of 100 gives 25 bars.
            Text = _progress.ToString("0") + "%\n";
            for (int i = 0; i < _progress; i += 4)
            {
                Text += "|";
            }
            base.Update(screen, gameTime);
        }

        public override int GetHeight(MenuScreen screen)
        {
            // Twice the base height, one line for the percentage and one for the bar.
            return 2 * base.GetHeight(screen);
        }
    }
}
