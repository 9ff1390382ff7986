/*
 * A menu entry whose text is a label followed by an integer. Increase and Decrease change the
 * integer and rebuild the text from the stored label.
 */
using Microsoft.Xna.Framework;

namespace Heightmap_Editor.Menu.Screens
{
    class MenuSpinner : MenuEntry
    {
        public int Selection
        {
            get { return _selection; }
            set { _selection = value; }
        }
        int _selection = 0;
        string _baseText = "";

        public MenuSpinner(string text, int selection)
            : base(text + selection)
        {
            _baseText = text;
            Selection = selection;
        }

        public void Increase()
        {
            ++_selection;
            Text = _baseText + _selection;
        }

        public void Decrease()
        {
            // Decrease stops at 1, while Increase has no upper limit. The text is rebuilt even
            // when the value does not change.
            if (_selection > 1)
                --_selection;
            Text = _baseText + _selection;
        }

    }
}
