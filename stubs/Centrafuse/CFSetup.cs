// Stand-in for the host's plug-in SDK: the base of a plug-in's settings page, eight buttons a page
// with OK and Cancel, and the host's serial ports and mixer inputs.
using System;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using centrafuse.Plugins.CFControls;

namespace centrafuse.Plugins
{
    public delegate void CFSetupHandler(ref object value);

    public static class CFSetupButton
    {
        public const int One = 0, Two = 1, Three = 2, Four = 3, Five = 4, Six = 5, Seven = 6, Eight = 7;
    }

    public class MixerDeviceInput
    {
        public int MixerDevice;
        public int MixerInput;
        public string Name;
    }

    public class CFSetup : Form
    {
        /// <summary>The host's mixer, as on a host with one sound card: a line input to record and a
        /// playback line. Tests may set their own.</summary>
        public static MixerDeviceInput[] RecordDevices = { new MixerDeviceInput { MixerDevice = 0, MixerInput = 1, Name = "Line In" } };
        public static MixerDeviceInput[] PlaybackDevices = { new MixerDeviceInput { MixerDevice = 0, MixerInput = 0, Name = "Speakers" } };
        /// <summary>The page shown last, so a test can read its buttons.</summary>
        public static CFSetup LastShown;

        public ICFMain MainForm;
        public ConfigReader pluginConfig;
        public LanguageReader pluginLang;
        public CFSetupHandler[] ButtonHandler = new CFSetupHandler[8];
        public string[] ButtonText = new string[8];
        public string[] ButtonValue = new string[8];

        public void CF_initSetup(int pages, int advancedPages)
        {
        }

        public void CF_updateText(string id, string text)
        {
            Text = text;
        }

        public virtual void CF_setupReadSettings(int page, bool advanced)
        {
        }

        /// <summary>A True/False button flips and passes its new value; any other passes its index.</summary>
        private void Press(int index)
        {
            if (ButtonHandler[index] == null) return;
            object value = index;
            if (ButtonValue[index] == "True" || ButtonValue[index] == "False")
                value = ButtonValue[index] = ButtonValue[index] == "True" ? "False" : "True";
            ButtonHandler[index](ref value);
        }

        public new DialogResult ShowDialog()
        {
            LastShown = this;
            CF_setupReadSettings(1, false);
            DialogResult result;
            var pressed = HostDialog.NextSetupButtons(out result);
            if (pressed != null)
            {
                foreach (var index in pressed) Press(index);
                return result;
            }

            Width = 640;
            Height = 420;
            for (var i = 0; i < 8; i++)
            {
                var index = i;
                var button = new Button { Left = 10 + (i % 2) * 310, Top = 10 + (i / 2) * 80, Width = 300, Height = 70 };
                button.Text = ButtonText[i] + Environment.NewLine + ButtonValue[i];
                button.Click += (sender, e) =>
                {
                    Press(index);
                    button.Text = ButtonText[index] + Environment.NewLine + ButtonValue[index];
                };
                Controls.Add(button);
            }
            Controls.Add(new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 10, Top = 335, Width = 300 });
            Controls.Add(new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 320, Top = 335, Width = 300 });
            return base.ShowDialog();
        }

        public DialogResult CF_systemDisplayDialog(CF_Dialogs dialog, string title, string text, string param, out string value, out string resultText, out object resultObject, CFListViewItem[] items,
            bool b1, bool b2, bool b3, bool b4, bool b5, bool b6, int option)
        {
            resultObject = null;
            return HostDialog.Show(dialog, title, text, items, out value, out resultText);
        }

        public CFPlugin.CFComPort[] CF_getSerialPorts()
        {
            return SerialPort.GetPortNames()
                .Where(name => Regex.IsMatch(name, @"\d+$"))
                .Select(name => new CFPlugin.CFComPort { Name = name, Port = int.Parse(Regex.Match(name, @"\d+$").Value) })
                .ToArray();
        }

        public MixerDeviceInput[] CF_getPlaybackDevices()
        {
            return PlaybackDevices;
        }

        public MixerDeviceInput[] CF_getRecordDevices()
        {
            return RecordDevices;
        }
    }
}
