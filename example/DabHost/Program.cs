// The host's part, and no more: a window holding the DAB plug-in, with the host's Setup, Pause and
// Resume buttons and its now-playing text in the title.
using System;
using System.Windows.Forms;
using centrafuse.Plugins;
using DABRadio;

namespace DabHost
{
    internal class HostForm : Form, ICFMain
    {
        private readonly DAB _plugin = new DAB();

        public HostForm()
        {
            _plugin.MainForm = this;
            _plugin.CF_pluginInit();
            _plugin.CF_pluginShow();
            Controls.Add(_plugin);
            ClientSize = new System.Drawing.Size(_plugin.Width, _plugin.Height + 50);

            var left = 10;
            foreach (var name in new[] { "Setup", "Pause", "Resume" })
            {
                var button = new Button { Text = name, Left = left, Top = _plugin.Height + 5, Width = 120, Height = 40 };
                button.Click += HostButtonClick;
                Controls.Add(button);
                left += 130;
            }

            var nowPlaying = new Timer { Interval = 1000, Enabled = true };
            nowPlaying.Tick += (sender, e) => Text = "DAB host - " + _plugin.CF_pluginCMLData(CF_CMLTextItems.ALL) + " " + _plugin.CF_pluginCMLData(CF_CMLTextItems.track);
            Shown += (sender, e) => _plugin.CF_events.RaiseApplicationLoaded();
            FormClosing += (sender, e) =>
            {
                _plugin.CF_pluginClose();
                _plugin.CF_events.RaiseApplicationClosing();
            };
        }

        private void HostButtonClick(object sender, EventArgs e)
        {
            switch (((Button)sender).Text)
            {
                case "Setup":
                    _plugin.CF_pluginShowSetup();
                    break;
                case "Pause":
                    _plugin.CF_pluginPause();
                    break;
                default:
                    _plugin.CF_pluginResume();
                    break;
            }
        }

        [STAThread]
        private static void Main()
        {
            Application.Run(new HostForm());
        }
    }
}
