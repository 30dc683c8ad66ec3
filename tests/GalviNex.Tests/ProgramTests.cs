using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using MacroManager;
using Microsoft.Win32;
using Xunit;

namespace GalviNex.Tests
{
    // Starts the built GalviNex.exe under mono, as its users do, with XDG_DATA_HOME, USERPROFILE
    // and MONO_REGISTRY_PATH in a temp folder. Mono reads MONO_REGISTRY_PATH once a process, so
    // this process and every child share one registry folder; the tests of one class run in turn.
    public class ProgramTests : IDisposable
    {
        private const string Sdk = "/opt/WelnoliaBoxSdk/WelnoliaBoxSdk.exe";
        /// <summary>
        /// One folder for the whole process, because mono reads MONO_REGISTRY_PATH only once per
        /// process.
        /// </summary>
        private static readonly string registry = Path.Combine(Path.GetTempPath(), "GalviNex.Tests-registry-" + Guid.NewGuid());
        private readonly string root = Path.Combine(Path.GetTempPath(), "GalviNex.Tests-" + Guid.NewGuid());
        private readonly string data, home;

        static ProgramTests()
        {
            // This is set in the static constructor so it is in place before the first Registry
            // call in any instance constructor.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        }

        public ProgramTests()
        {
            data = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
            home = Directory.CreateDirectory(Path.Combine(root, "home")).FullName;
            // The registry folder outlives each test, so install keys from an earlier test are
            // cleared here; false means a missing key is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Wow6432Node\FlashDevelop", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\FlashDevelop", false);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private string Run(string args)
        {
            // The path is quoted so a base directory with spaces stays one argument.
            var start = new ProcessStartInfo("mono", "\"" + AppDomain.CurrentDomain.BaseDirectory + "/GalviNex.exe\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = root,
            };
            start.EnvironmentVariables["XDG_DATA_HOME"] = data;
            start.EnvironmentVariables["USERPROFILE"] = home;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (var process = Process.Start(start))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot block the
                // child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Every run must exit with 0, including the run without an argument.
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        private static void WriteSettings(string file)
        {
            var settings = new Settings();
            // One existing macro, so the tests can check that it is kept and the new macro is
            // added after it.
            settings.UserMacros.Add(new Macro("Other", new string[0], "", 0, false, false));
            using (var stream = File.Create(file))
                new BinaryFormatter().Serialize(stream, settings);
        }

        private static string[] Labels(string file)
        {
            using (var stream = File.OpenRead(file))
                return ((Settings)new BinaryFormatter().Deserialize(stream)).UserMacros.Select(m => m.Label).ToArray();
        }

        private static void SetInstallFolder(string key, string folder)
        {
            using (var k = Registry.LocalMachine.CreateSubKey(key))
                k.SetValue("", folder);
        }

        [Fact]
        public void StartWithoutArgumentPrintsTheErrorAndEndsNormally()
        {
            // The exception message is the whole output, with no other text.
            Assert.Equal("Index was outside the bounds of the array.", Run(""));
        }

        [Fact]
        public void FlashDevelopGetsTheMacroOnceInTheUsersAndTheInstalledSettings()
        {
            string install = Path.Combine(root, "FlashDevelop");
            SetInstallFolder(@"SOFTWARE\FlashDevelop", install);
            string[] folders = { data + @"\FlashDevelop\Data\MacroManager\", install + @"\Data\MacroManager\" };
            foreach (string folder in folders)
                WriteSettings(folder + "Settings.fdb");

            Run(Sdk);
            foreach (string folder in folders)
            {
                Assert.Equal(new[] { "Other", "Welnolia_Publish_H5" }, Labels(folder + "Settings.fdb"));
                // The Macro stub exposes only Label, so the entry is found in the raw serialized
                // bytes.
                Assert.Contains("RunProcessCaptured|" + Sdk + ";\"$(ProjectPath)\"", File.ReadAllText(folder + "Settings.fdb"));
                Assert.Equal(new[] { "Other" }, Labels(folder + "Settings.bak"));
            }

            string output = Run(Sdk);
            // Split gives one more piece than there are matches, so 3 pieces means the message
            // appears twice, once per settings file.
            Assert.Equal(3, output.Split(new[] { "FlashDevelop already config successed" }, StringSplitOptions.None).Length);
            foreach (string folder in folders)
                Assert.Equal(2, Labels(folder + "Settings.fdb").Length);
        }

        [Fact]
        public void InstalledFlashDevelopIsLookedUpUnderWow6432NodeFirst()
        {
            string wow = Path.Combine(root, "wow") + @"\Data\MacroManager\Settings.fdb";
            string plain = Path.Combine(root, "plain") + @"\Data\MacroManager\Settings.fdb";
            SetInstallFolder(@"SOFTWARE\Wow6432Node\FlashDevelop", Path.Combine(root, "wow"));
            SetInstallFolder(@"SOFTWARE\FlashDevelop", Path.Combine(root, "plain"));
            WriteSettings(wow);
            WriteSettings(plain);

            Run(Sdk);
            // Only the Wow6432Node folder is changed while both keys exist.
            Assert.Equal(2, Labels(wow).Length);
            Assert.Single(Labels(plain));
        }

        [Fact]
        public void MissingFlashDevelopSettingsAreReportedAndNothingIsWritten()
        {
            string output = Run(Sdk);
            Assert.Contains("WelnoliaBoxSdk path:" + Sdk, output);
            Assert.Contains("FlashDevelop configuration path not exist", output);
            // Nothing may be created beside data and home.
            Assert.Equal(new[] { data, home }, Directory.GetFileSystemEntries(root).OrderBy(e => e));
        }

        [Fact]
        public void FlashBuilderWorkspacesGetTheLaunchAndMissingVersionsAreReported()
        {
            string cascaded = home + @"\Adobe Flash Builder 4.6\cascaded\";
            string prefs = @"\configuration\.settings\org.eclipse.ui.ide.prefs";
            string one = Path.Combine(root, "one"), two = Path.Combine(root, "two");
            File.WriteAllText(Directory.CreateDirectory(cascaded + "/withWorkspaces").FullName + prefs,
                "MAX_RECENT_WORKSPACES=5\nRECENT_WORKSPACES=" + one + "/\\n" + two + "/\n");
            File.WriteAllText(Directory.CreateDirectory(cascaded + "/withoutWorkspaces").FullName + prefs, "SHOW_WORKSPACE_SELECTION_DIALOG=true\n");
            Directory.CreateDirectory(cascaded + "/withoutPrefs");

            string output = Run(Sdk);
            foreach (string workspace in new[] { one, two })
                Assert.Contains("ATTR_LOCATION\" value=\"" + Sdk + "\"", File.ReadAllText(workspace + @"\Welnolia_Publish_H5.launch"));
            // Version 4.6 has a folder, so only 4.5 and 4.7 are reported.
            Assert.Contains("FlashBuilder path check faild:" + home + @"\Adobe Flash Builder 4.5\cascaded\", output);
            Assert.Contains("FlashBuilder path check faild:" + home + @"\Adobe Flash Builder 4.7\cascaded\", output);
        }
    }
}
