// Stand-in for the host's plug-in SDK: the base class of a plug-in's screen. It loads the
// plug-in's config, language and skin, joins the skin's controls, shows the host's dialogs and
// keeps the audio state the host would act on where a test can read it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using centrafuse.Plugins.CFControls;

namespace centrafuse.Plugins
{
    public class CFParams
    {
        public bool startupAudio, audioBuffer, pluginLogEvents;
        public string pluginName, displayName, recordDevice, recordLine, playbackDevice, playbackLine, settingsDisplayName;
    }

    /// <summary>The host's application events; the host raises them.</summary>
    public class CFEvents
    {
        public event EventHandler applicationLoaded;
        public event EventHandler applicationClosing;

        public void RaiseApplicationLoaded()
        {
            if (applicationLoaded != null) applicationLoaded(this, EventArgs.Empty);
        }

        public void RaiseApplicationClosing()
        {
            if (applicationClosing != null) applicationClosing(this, EventArgs.Empty);
        }
    }

    public class CFPlugin : UserControl
    {
        public class CFComPort
        {
            public string Name;
            public int Port;
        }

        public ICFMain MainForm;
        public ConfigReader pluginConfig;
        public LanguageReader pluginLang;
        public CFParams CF_params = new CFParams();
        public List<CFListView> listviewArray = new List<CFListView>();
        public CFEvents CF_events = new CFEvents();

        // The host's audio, as the plug-in last set it.
        public readonly HashSet<string> MutedLines = new HashSet<string>();
        public string RecordLine;
        public bool RecordBufferRunning;
        public bool BufferStatus;
        public CF_Actions? LastCommand;

        public virtual void CF_pluginInit() { }
        public virtual void CF_localskinsetup() { }
        public virtual void CF_pluginShow() { }
        public virtual void CF_pluginClose() { }
        public virtual string CF_pluginDefaultConfig() { return "<APPCONFIG></APPCONFIG>"; }
        public virtual DialogResult CF_pluginShowSetup() { return DialogResult.Cancel; }
        public virtual void CF_pluginPause() { }
        public virtual void CF_pluginResume() { }
        public virtual string CF_pluginCMLData(CF_CMLTextItems textitem) { return ""; }

        private string PluginFile(params string[] parts)
        {
            return Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), Path.Combine(parts));
        }

        public void CF3_initPlugin(string name, bool isGUI)
        {
            CF_params.pluginName = name;
            var folder = CFTools.AppDataPath + "\\Plugins\\" + name;
            Directory.CreateDirectory(folder);
            var config = folder + "\\config.xml";
            if (!File.Exists(config))
                File.WriteAllText(config, CF_pluginDefaultConfig());
            pluginConfig = new ConfigReader(config);
            pluginLang = new LanguageReader(PluginFile("Languages", pluginConfig.ReadField("/APPCONFIG/APPLANG") + ".xml"));
        }

        /// <summary>
        /// Builds the section's LABEL, BUTTON and LISTVIEW elements of Skins/SKIN/skin.xml, each
        /// with an id and bounds="x,y,width,height".
        /// </summary>
        public void CF3_initSection(string name)
        {
            var skin = new XmlDocument();
            using (var stream = File.OpenRead(PluginFile("Skins", pluginConfig.ReadField("/APPCONFIG/SKIN"), "skin.xml")))
                skin.Load(stream);
            var section = (XmlElement)skin.SelectSingleNode("/SKIN/SECTION[@id='" + name + "']");
            Bounds = ReadBounds(section);
            foreach (XmlElement element in section.ChildNodes.OfType<XmlElement>())
            {
                Control control;
                if (element.Name == "LISTVIEW")
                {
                    var list = new CFListView { Font = new Font(FontFamily.GenericSansSerif, 14) };
                    listviewArray.Add(list);
                    control = list;
                }
                else if (element.Name == "BUTTON")
                    control = new Button { FlatStyle = FlatStyle.Flat };
                else
                    control = new Label { TextAlign = ContentAlignment.MiddleLeft };
                control.Name = element.GetAttribute("id");
                control.Text = element.GetAttribute("text");
                control.Bounds = ReadBounds(element);
                Controls.Add(control);
            }
        }

        private static Rectangle ReadBounds(XmlElement element)
        {
            var b = Array.ConvertAll(element.GetAttribute("bounds").Split(','), int.Parse);
            return new Rectangle(b[0], b[1], b[2], b[3]);
        }

        private Control Skin(string id)
        {
            foreach (Control control in Controls)
                if (control.Name == id) return control;
            return null;
        }

        public void CF_updateText(string id, string text)
        {
            var control = Skin(id);
            if (control != null) control.Text = text;
        }

        public void CF_updateButtonText(string id, string text)
        {
            CF_updateText(id, text);
        }

        public void CF_createButtonClick(string id, MouseEventHandler click)
        {
            Skin(id).Click += (sender, e) => click(sender, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
        }

        public void CF_createButtonEvents(string id, MouseEventHandler click, MouseEventHandler down)
        {
            CF_createButtonClick(id, click);
            Skin(id).MouseDown += down;
        }

        public void CF_setButtonOn(string id)
        {
            Skin(id).BackColor = Color.SteelBlue;
        }

        public void CF_setButtonOff(string id)
        {
            Skin(id).BackColor = SystemColors.Control;
        }

        public DialogResult CF_systemDisplayDialog(CF_Dialogs dialog, string title)
        {
            string value, text;
            return HostDialog.Show(dialog, title, "", null, out value, out text);
        }

        public DialogResult CF_systemDisplayDialog(CF_Dialogs dialog, string title, out string value, out string text)
        {
            return HostDialog.Show(dialog, title, "", null, out value, out text);
        }

        public DialogResult CF_systemDisplayDialog(CF_Dialogs dialog, string title, string text, string param, out string value, out string resultText, out object resultObject, CFListViewItem[] items)
        {
            resultObject = null;
            return HostDialog.Show(dialog, title, text, items, out value, out resultText);
        }

        public void CF_setMixerMute(string device, string line, bool mute)
        {
            if (mute) MutedLines.Add(device + "|" + line);
            else MutedLines.Remove(device + "|" + line);
        }

        public void CF_setMixerMute(string device, string line, bool mute, bool save)
        {
            CF_setMixerMute(device, line, mute);
        }

        public void CF_initRecord(string device, string line)
        {
            RecordLine = device + "|" + line;
        }

        public void CF_clearRecordBuffer(bool start)
        {
            RecordBufferRunning = start;
        }

        public void CF_updateBufferStatus(string name, bool buffered)
        {
            BufferStatus = buffered;
        }

        public void CF_systemCommand(CF_Actions action, string param)
        {
            LastCommand = action;
        }

        public void CF_loadConfig(string path)
        {
            pluginConfig = new ConfigReader(path);
        }
    }
}
