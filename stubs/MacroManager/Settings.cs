// Stand-in for FlashDevelop's MacroManager plug-in: the macro settings kept in Settings.fdb.
using System;
using System.Collections.Generic;

namespace MacroManager
{
    [Serializable]
    public class Settings
    {
        public List<Macro> UserMacros = new List<Macro>();
    }
}
