using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using centrafuse.Plugins;
using DABRadio;
using DABRadio.Venice5;
using Microsoft.Win32;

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

        private static object Private(Type type, object target, string field)
        {
            return type.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        private static void Call(object target, string method, params object[] args)
        {
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }

        /// <summary>
        /// A message of the radio module handed to the plug-in's driver, as its port's receive
        /// handler hands it on (under Mono the port raises no receive event): [1] kind, [3] length,
        /// [7] system, data from [8].
        /// </summary>
        public static void Reply(this DAB plugin, byte kind, byte system, params byte[] data)
        {
            var message = new byte[Math.Max(30, 8 + data.Length)];
            new byte[] { 0x10, kind, 0xFF, (byte)(4 + data.Length), 0, 0, 0, system }.CopyTo(message, 0);
            data.CopyTo(message, 8);
            Call(Private(typeof(DAB), plugin, "_dabRadio"), "ProcessMessage", message);
        }

        /// <summary>The command the plug-in last gave its driver for the module: system, command, data.</summary>
        public static byte[] Asked(this DAB plugin)
        {
            var queue = (Queue<ModuleCommand>)Private(typeof(Venice5Slave), Private(typeof(DAB), plugin, "_dabRadio"), "_queue");
            var last = queue.Last();
            return new[] { last.System, last.Command }.Concat(last.Data).ToArray();
        }

        /// <summary>The system's suspend or resume, as the plug-in's handler of it gets it.</summary>
        public static void PowerMode(this DAB plugin, PowerModes mode)
        {
            Call(plugin, "SystemEventsPowerModeChanged", null, new PowerModeChangedEventArgs(mode));
        }

        public static byte[] Text(string text, int length)
        {
            return Encoding.ASCII.GetBytes(text.PadRight(length));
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
