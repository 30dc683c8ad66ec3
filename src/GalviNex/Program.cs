using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using MacroManager;
using System.Runtime.Serialization.Formatters.Binary;

namespace GalviNex
{
    class Program
    {
        private const string NAME = "Welnolia_Publish_H5";
        /// <summary>
        /// The placeholder is filled with string.Replace, not string.Format, because the
        /// ${project_loc} braces in this template would make Format throw.
        /// </summary>
        private const string content = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?>\r\n" +
                                "<launchConfiguration type=\"org.eclipse.ui.externaltools.ProgramLaunchConfigurationType\">\r\n" +
                                "<listAttribute key=\"org.eclipse.debug.ui.favoriteGroups\">\r\n" +
                                "<listEntry value=\"org.eclipse.ui.externaltools.launchGroup\"/>\r\n" +
                                "</listAttribute>\r\n" +
                                "<stringAttribute key=\"org.eclipse.ui.externaltools.ATTR_LOCATION\" value=\"[{0}]\"/>\r\n" +
                                "<stringAttribute key=\"org.eclipse.ui.externaltools.ATTR_TOOL_ARGUMENTS\" value=\"&quot;${project_loc}\\.actionScriptProperties&quot;\"/>\r\n" +
                                "</launchConfiguration>\r\n";
        static void Main(string[] args)
        {
            try
            {
                // With no argument this throws, and Main's handler only prints the message.
                var welnolia = args[0];
                
                Console.WriteLine("WelnoliaBoxSdk path:" + welnolia);
                // Only major versions 5 and 6 are handled, with identical steps, and any other
                // version does nothing.
                if (Environment.OSVersion.Version.Major == 5)
                {
                    Console.WriteLine("Guest OS:XP");
                    string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\FlashDevelop\\Data\\MacroManager\\{0}";
                    changeFlashDevelop(path, welnolia);
                    path = getRegistryKeyValue() + "\\Data\\MacroManager\\{0}";
                    changeFlashDevelop(path, welnolia);
                    // {0} is the Flash Builder minor version, so 5 gives "Adobe Flash Builder
                    // 4.5\cascaded\".
                    path = Environment.GetEnvironmentVariable("USERPROFILE") + "\\Adobe Flash Builder 4.{0}\\cascaded\\";
                    changeFlashBuilder(path, welnolia, 5);
                    changeFlashBuilder(path, welnolia, 6);
                    changeFlashBuilder(path, welnolia, 7);
                }
                else if (Environment.OSVersion.Version.Major == 6)
                {
                    Console.WriteLine("Guest OS:Vista/Win7");
                    string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\FlashDevelop\\Data\\MacroManager\\{0}";
                    changeFlashDevelop(path, welnolia);
                    path = getRegistryKeyValue() + "\\Data\\MacroManager\\{0}";
                    changeFlashDevelop(path, welnolia);
                    path = Environment.GetEnvironmentVariable("USERPROFILE") + "\\Adobe Flash Builder 4.{0}\\cascaded\\";
                    changeFlashBuilder(path, welnolia, 5);
                    changeFlashBuilder(path, welnolia, 6);
                    changeFlashBuilder(path, welnolia, 7);
                }
            }
            catch (Exception e)
            {
                Console.Write(e.Message);
            }
        }

        /// <summary>
        /// Checks the 32-bit view on 64-bit Windows first, then the native key. Returns the key's
        /// default value, or an empty string when neither key exists.
        /// </summary>
        static string getRegistryKeyValue()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\FlashDevelop", false);
            if (key != null)
            {
                // Appending "" turns a missing default value into an empty string.
                return key.GetValue("") + "";
            }

            key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\FlashDevelop");
            if (key != null)
            {
                return key.GetValue("") + "";
            }

            return "";
        }


        public static void changeFlashBuilder(string path, string exePath, int version)
        {
            path = string.Format(path, version);
            if (!Directory.Exists(path))
            {
                Console.WriteLine("FlashBuilder path check faild:" + path);
                return;
            }
            Console.WriteLine("FlashBuilder configuration path:" + path);
            Console.WriteLine("get FlashBuilder workspace list");
            List<string> workspace = new List<string>();
            string[] dirs = Directory.GetDirectories(path);

            foreach (string dir in dirs)
            {
                string file = dir + "\\configuration\\.settings\\org.eclipse.ui.ide.prefs";
                FileInfo finfo = new FileInfo(file);
                if (!finfo.Exists)
                    continue;
                FileStream fs = finfo.Open(System.IO.FileMode.Open, System.IO.FileAccess.Read);
                StreamReader sr = new StreamReader(fs);
                string line;
                while(true)
                {
                    line = sr.ReadLine();
                    // IndexOf == 0 means the line starts with the key.
                    if(line == null || line.IndexOf("RECENT_WORKSPACES=") == 0)
                        break;
                }
                fs.Close();
                sr.Close();
                if (line == null)
                    continue;
                // The prefs value is escaped, so "C\:\\ws1\nD\:\\ws2" becomes two entries,
                // "C:\ws1" and "D:\ws2". The list accumulates across all configuration folders, so
                // the same workspace can appear more than once.
                workspace.AddRange(Regex.Unescape(line.Replace("RECENT_WORKSPACES=", "")).Split(new string[] { "\n" }, StringSplitOptions.None));
                Console.WriteLine("get FlashBuilder workspace success, count:" + workspace.Count);
            }

            for (int i = 0; i < workspace.Count; i++)
            {
                // The trailing backslash makes the FileInfo's DirectoryName the .launches folder
                // itself.
                string launchPath = workspace[i] + "\\.metadata\\.plugins\\org.eclipse.debug.core\\.launches\\";
                Console.WriteLine("make FlashBuildes workspace configuration, workspace path:" + launchPath);
                FileInfo finfo = new FileInfo(launchPath);
                if (!finfo.Directory.Exists)
                {
                    try
                    {
                        Directory.CreateDirectory(finfo.DirectoryName);
                    }
                    catch (Exception e)
                    {
                        // A failure here is only logged, so the Open below then throws into Main
                        // and stops all remaining workspaces and versions.
                        Console.Write("create path faild:" + e.Message);
                    }
                }

                finfo = new FileInfo(finfo.DirectoryName + "\\Welnolia_Publish_H5.launch");
                // Create overwrites any existing launch file on every run.
                FileStream fs = finfo.Open(System.IO.FileMode.Create, FileAccess.Write);
                byte[] buffer = Encoding.UTF8.GetBytes(content.Replace("[{0}]", exePath));
                fs.Write(buffer, 0, buffer.Length);
                fs.Flush();
                fs.Close();
                Console.WriteLine("FlashBuilder workspace config success");
            }
        }

        /// <summary>
        /// {0} in path is the file name. A macro with the same label is never added twice, so a
        /// repeated run leaves the settings untouched.
        /// </summary>
        public static void changeFlashDevelop(string path, string exePath)
        {
            FileInfo srcFile = new FileInfo(string.Format(path, "Settings.fdb"));
            Console.WriteLine("FlashDevelop configuration path:" + srcFile.FullName);
            if (srcFile.Exists)
            {
                Console.WriteLine("check FlashDevelop configuration");
                FileStream src = srcFile.Open(System.IO.FileMode.Open, FileAccess.ReadWrite);
                BinaryFormatter b = new BinaryFormatter();
                // Throws into Main if the file does not hold a Settings object.
                Settings data = (Settings)b.Deserialize(src);
                bool exists = false;
                foreach (Macro m in data.UserMacros)
                {
                    if (m.Label == NAME)
                    {
                        Console.WriteLine("FlashDevelop already config successed, so it don`t need to modify");
                        exists = true;
                        break;
                    }
                }
                if (!exists)
                {
                    // The macro saves all modified files, then runs exePath with the quoted
                    // project path, bound to Alt+F5.
                    Macro myMacro = new Macro(NAME, new string[] { "SaveAllModified", String.Format("RunProcessCaptured|{0};\"$(ProjectPath)\"", exePath) }, "", Keys.Alt | Keys.F5, false, false);
                    data.UserMacros.Add(myMacro);
                    FileInfo dest = new FileInfo(string.Format(path, "Settings.fd_"));
                    FileStream destStream = dest.Open(System.IO.FileMode.OpenOrCreate, FileAccess.ReadWrite);
                    Console.WriteLine("make FlashDevelop new configuration");
                    b.Serialize(destStream, data);
                    src.Flush();
                    // The source must be closed before Replace, which swaps the files.
                    src.Close();
                    destStream.Flush();
                    destStream.Close();
                    Console.WriteLine("backup FlashDevelop original configuration");
                    
                    // Settings.fd_ becomes Settings.fdb, and the previous Settings.fdb is kept as
                    // Settings.bak.
                    dest.Replace(string.Format(path, "Settings.fdb"), string.Format(path, "Settings.bak"));
                    Console.WriteLine("write FlashDevelop configuration success");
                }
            }
            else
            {
                Console.WriteLine("FlashDevelop configuration path not exist");
            }
        }
    }
}
