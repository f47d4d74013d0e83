using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using centrafuse.Plugins;
using DABRadio;

namespace DABRadio.Tests
{
    /// <summary>
    /// Does the host's part as the example does: a data folder of the test's own, the plug-in
    /// created and initialised, its skin's controls pressed.
    /// </summary>
    internal static class Host
    {
        public static readonly string Data = Path.Combine(Path.GetTempPath(), "dab-tests-" + Process.GetCurrentProcess().Id);
        public static readonly string Folder = Path.Combine(Data, "Plugins", "DAB");
        public static readonly string Language = Path.Combine(Path.GetDirectoryName(typeof(DAB).Assembly.Location), "Languages", "English.xml");
        private static readonly string LanguageText = File.ReadAllText(Language);

        static Host()
        {
            // Before DAB's own paths are made from it.
            CFTools.AppDataPath = Data;
        }

        /// <summary>A first run, or a run with the files that prepare writes into the plug-in's folder.</summary>
        public static DAB Start(Action<string> prepare = null)
        {
            if (Directory.Exists(Data)) Directory.Delete(Data, true);
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Language, LanguageText);
            if (prepare != null) prepare(Folder);
            var plugin = new DAB();
            plugin.CF_pluginInit();
            return plugin;
        }

        public static string Config(string field)
        {
            return new ConfigReader(Path.Combine(Folder, "config.xml")).ReadField("/APPCONFIG/" + field);
        }

        public static void WriteConfig(string folder, string fields)
        {
            File.WriteAllText(Path.Combine(folder, "config.xml"), "<APPCONFIG><SKIN>Clean</SKIN><APPLANG>English</APPLANG><INFO>0</INFO>" + fields + "</APPCONFIG>");
        }

        public static Control Skin(this DAB plugin, string id)
        {
            return plugin.Controls.Find(id, false)[0];
        }

        public static void Press(this Control control)
        {
            Raise(control, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            Raise(control, "OnClick", EventArgs.Empty);
        }

        public static void Raise(Control control, string method, EventArgs e)
        {
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { e });
        }

        /// <summary>Runs the message loop until the condition holds or the time is up.</summary>
        public static bool Until(Func<bool> condition, int seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed.TotalSeconds < seconds)
                Application.DoEvents();
            return condition();
        }
    }
}
