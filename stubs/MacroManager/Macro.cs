// Stand-in for FlashDevelop's MacroManager plug-in: one macro of the settings.
using System;
using System.Windows.Forms;

namespace MacroManager
{
    [Serializable]
    public class Macro
    {
        private string label;
        private string[] entries;
        private string image;
        private Keys shortcut;
        private bool autoRun;
        private bool hidden;

        public Macro(string label, string[] entries, string image, Keys shortcut, bool autoRun, bool hidden)
        {
            this.label = label;
            this.entries = entries;
            this.image = image;
            this.shortcut = shortcut;
            this.autoRun = autoRun;
            this.hidden = hidden;
        }

        public string Label
        {
            get { return label; }
        }
    }
}
