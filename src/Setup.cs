/*
 * Builds the plugin's one settings page in the host's setup screen and saves what the user picks.
 * The constructor stores the host form and the config and language readers. CF_setupReadSettings
 * then gives each button a handler, a label and its current value. The two device pickers save the
 * choice as a "mixerDevice|mixerInput" string, and the matching text helpers turn that saved
 * string back into a device name for display. Each handler saves a confirmed choice at once, to
 * the config file or (for the display name) the language file, then updates the button's shown
 * value. Most methods catch exceptions and log them with CFTools.writeError instead of passing
 * them to the host.
 */
using System;
using centrafuse.Plugins;
using CFControls = centrafuse.Plugins.CFControls;
using System.Windows.Forms;

namespace DABRadio
{
    class Setup : CFSetup
    {
        /// <summary>
        /// Plugin identity and file-location constants; the section constants are path prefixes
        /// joined with a field key to address entries in the config and language files.
        /// </summary>
        private const string PluginName = "DAB";
        private const string PluginPath = "\\plugins\\DAB\\";
        private const string ConfigurationFileName = "config.xml";
        /// <summary>
        /// Every config key used on this page is read and written under this prefix, for example
        /// "/APPCONFIG/COMPORT".
        /// </summary>
        private const string ConfigSection = "/APPCONFIG/";
        private const string LanguageSetupSection = "/APPLANG/SETUP/";
        private const string LanguageAppSection = "/APPLANG/DABRADIO/";
        private const string LogFileName = "DABRadio.log";
        private static string _logfile = CFTools.AppDataPath + PluginPath + "\\" + LogFileName;                  // main log file      
        private static string _configfile = CFTools.AppDataPath + PluginPath + "\\" + ConfigurationFileName;     // plugin configuration file
        
        /// <summary>
        /// The host builds this object; the readers are kept in fields because CF_setupReadSettings
        /// and every button handler read from them or write to them later.
        /// </summary>
        public Setup(ICFMain mForm, ConfigReader config, LanguageReader lang)
        {
            this.MainForm = mForm;
            this.pluginConfig = config;
            this.pluginLang = lang;
            // The page title comes from the setup language section, so the same key in the
            // language file drives the heading.
            this.CF_initSetup(1, 0);
            this.CF_updateText("TITLE", this.pluginLang.ReadField(Setup.LanguageSetupSection + "TITLE"));
        }

        /// <summary>
        /// Fills only page 1, and the advanced flag is not used. For any other page number, the
        /// button arrays are left as they were.
        /// </summary>
        public override void CF_setupReadSettings(int page, bool advanced)
        {
            try
            {
                if (page == 1)
                {
                    //***************
                    // Setup button 1
                    //***************
                    this.ButtonHandler[CFSetupButton.One] = new CFSetupHandler(this.SetDisplayName);
                    // The label comes from the setup section, but the value comes from the app
                    // section of the language file, the same key SetDisplayName writes back to.
                    this.ButtonText[CFSetupButton.One] = this.pluginLang.ReadField(Setup.LanguageSetupSection + "DISPLAYNAME");
                    this.ButtonValue[CFSetupButton.One] = this.pluginLang.ReadField(Setup.LanguageAppSection + "DISPLAYNAME");                 
                    //***************
                    // Setup button 2 -  Line-In settings
                    //***************
                    this.ButtonHandler[CFSetupButton.Two] = new CFSetupHandler(this.SetRecordLineDevice);
                    this.ButtonText[CFSetupButton.Two] = LanguageReader.GetText(Setup.LanguageSetupSection + "RADIOLINELBL");
                    // The saved LINEIN entry is a "device|input" string, so it is shown as a
                    // device name. If no current record device matches it, the button shows the
                    // None text.
                    this.ButtonValue[CFSetupButton.Two] = this.RecordLineDeviceText(this.pluginConfig.ReadField(Setup.ConfigSection + "LINEIN"));
                    //***************
                    // Setup button 3 - Playback line In for FM receptions
                    //***************
                    this.ButtonHandler[CFSetupButton.Three] = new CFSetupHandler(this.SetPlaybackLineDevice);
                    this.ButtonText[CFSetupButton.Three] = LanguageReader.GetText(Setup.LanguageSetupSection + "RADIOPBLINELBL");
                    // Same conversion as button two, but for PBLINEIN against the playback device
                    // list.
                    this.ButtonValue[CFSetupButton.Three] = this.PlaybackLineDeviceText(this.pluginConfig.ReadField(Setup.ConfigSection + "PBLINEIN"));
                    //***************
                    // Setup button 4 - Serial Port
                    //***************
                    this.ButtonHandler[CFSetupButton.Four] = new CFSetupHandler(this.SetComPort);
                    this.ButtonText[CFSetupButton.Four] = LanguageReader.GetText(Setup.LanguageSetupSection + "PORTLBL");
                    // A stored "-1" means no port and shows the None text; any other value gets
                    // "COM" in front, so "3" shows as "COM3", the same format SetComPort uses
                    // after a choice.
                    this.ButtonValue[CFSetupButton.Four] = this.pluginConfig.ReadField(Setup.ConfigSection + "COMPORT") == "-1" ? LanguageReader.GetText("/APPLANG/GENERIC/NONE") : "COM" + this.pluginConfig.ReadField(Setup.ConfigSection + "COMPORT");
                    //***************
                    // Enable TI buffer setting
                    //***************
                    this.ButtonHandler[CFSetupButton.Five] = new CFSetupHandler(this.SetEnableBuffer);
                    this.ButtonText[CFSetupButton.Five] = this.pluginLang.ReadField(Setup.LanguageAppSection + "BUFFERDABRADIO");
                    // The buffer and logging buttons show the stored string as it is; their
                    // handlers save whatever value the host passes in.
                    this.ButtonValue[CFSetupButton.Five] = this.pluginConfig.ReadField(Setup.ConfigSection + "BUFFERDABRADIO");
                    //***************
                    // Enable Logging of events
                    //***************
                    this.ButtonHandler[CFSetupButton.Six] = new CFSetupHandler(this.SetLogEvents);
                    this.ButtonText[CFSetupButton.Six] = this.pluginLang.ReadField(Setup.LanguageSetupSection + "LOGEVENTS");
                    this.ButtonValue[CFSetupButton.Six] = this.pluginConfig.ReadField(Setup.ConfigSection + "LOGEVENTS");
                    //***************
                    // Setup button 7 - Unused
                    //***************
                    this.ButtonHandler[CFSetupButton.Seven] = null;
                    this.ButtonText[CFSetupButton.Seven] = "";
                    this.ButtonValue[CFSetupButton.Seven] = "";
                    //***************
                    // Setup button 8 - Unused
                    //***************
                    this.ButtonHandler[CFSetupButton.Eight] = null;
                    this.ButtonText[CFSetupButton.Eight] = "";
                    this.ButtonValue[CFSetupButton.Eight] = "";
                }
            }
            catch (Exception ex)
            {
                // If any step throws, the buttons after it keep whatever they held before this
                // call, because the rest of the block is skipped.
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Sets the display name.
        /// </summary>
        /// <param name="value">The button index.</param>
        private void SetDisplayName(ref object value)
        {
            try
            {
                object none;
                string resultValue, resultText;

                // value holds the boxed button index, so (int)value picks this button's entry. A
                // value of any other type throws on the cast, and the catch below logs it. The
                // current display name is passed as the dialog's starting text.
                var result = this.CF_systemDisplayDialog(CF_Dialogs.NameDialog, this.pluginLang.ReadField(Setup.LanguageSetupSection + "DISPLAYNAME"), this.ButtonValue[(int)value],
                    null, out resultValue, out resultText, out none, null,
                    true, true, true, true, false, false, 1);

                // Only OK saves anything; any other result leaves the language file and the button
                // unchanged.
                if (result == DialogResult.OK)
                {
                    // save changes and close this menu
                    this.pluginLang.WriteField(LanguageAppSection + "DISPLAYNAME", resultValue);
                    this.ButtonValue[(int)value] = resultValue;
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Gets a text description from saved ID of playback device
        /// </summary>
        /// <param name="xmlValue">The ID from saved settings</param>
        /// <returns>The name describing the device</returns>
        private string PlaybackLineDeviceText(string xmlValue)
        {
            // The None text is the default return when nothing matches or device listing fails.
            string retVal = LanguageReader.GetText("/APPLANG/GENERIC/NONE");
            try
            {
                MixerDeviceInput[] devices = this.CF_getPlaybackDevices();
                for (int i = 0; i < devices.Length; i++)
                {
                    // Builds each device's key the same way the pickers store it, so device 0 with
                    // input 2 matches the saved string "0|2". The None entry's "-1|-1" is never
                    // built from a device, so it falls through to the None text.
                    if (xmlValue == devices[i].MixerDevice.ToString() + "|" + devices[i].MixerInput.ToString())
                    {
                        return devices[i].Name;
                    }
                }
            }
            catch (Exception ex)
            {
                // An error while listing devices is logged, and the None text is returned instead.
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
            return retVal;
        }

        /// <summary>
        /// Gets a text description of the assigned Line-Input
        /// </summary>
        /// <param name="xmlValue">The ID from saved settings</param>
        /// <returns>The name describing the device</returns>
        private string RecordLineDeviceText(string xmlValue)
        {
            // Same lookup as PlaybackLineDeviceText but against the record device list; the key
            // format must stay in step with SetRecordLineDevice.
            string retVal = LanguageReader.GetText("/APPLANG/GENERIC/NONE");
            try
            {
                MixerDeviceInput[] devices = this.CF_getRecordDevices();
                for (int i = 0; i < devices.Length; i++)
                {
                    if (xmlValue == devices[i].MixerDevice.ToString() + "|" + devices[i].MixerInput.ToString())
                    {
                        return devices[i].Name;
                    }
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
            return retVal;
        }

        /// <summary>
        /// Sets the Com port to use for controling the Radio.
        /// </summary>
        /// <param name="value">The button index.</param>
        private void SetComPort(ref object value)
        {
            try
            {
                object none;
                string resultValue, resultText;
                // The list has one more slot than there are ports, because slot 0 holds the None
                // entry.
                CFPlugin.CFComPort[] ports = this.CF_getSerialPorts();
                // Slot 0 is always None with value "-1", so the array is one longer than the port
                // list.
                CFControls.CFListViewItem[] comPorts = new CFControls.CFListViewItem[1 + ports.Length];
                comPorts[0] = new CFControls.CFListViewItem(LanguageReader.GetText("/APPLANG/GENERIC/NONE"), "-1", -1, false);
                for (int i = 0; i < ports.Length; i++)
                {
                    // Each port's item shows the port's name but carries its bare number as text,
                    // so the saved COMPORT value is digits only, without the "COM" prefix.
                    comPorts[i + 1] = new CFControls.CFListViewItem(ports[i].Name, ports[i].Port.ToString(), -1, false);
                }

                // The current button text is passed to the list dialog along with the items, and
                // the chosen item's value comes back in resultValue.
                var result = this.CF_systemDisplayDialog(CF_Dialogs.ListDialog, this.pluginLang.ReadField(Setup.LanguageAppSection + "DABRADIOPORTTEXT"), LanguageReader.GetText(Setup.LanguageSetupSection + "PORTS"),
                    this.ButtonValue[(int)value], out resultValue, out resultText, out none,
                    comPorts, false, false, false, false, false, false, 1);


                if (result == DialogResult.OK)
                {
                    // resultValue is the value of the chosen item: the port number, or "-1" for None.
                    this.pluginConfig.WriteField("/APPCONFIG/COMPORT", resultValue);
                    // Same formatting as CF_setupReadSettings: "-1" shows the None text, and any
                    // other number shows "COM" plus the number.
                    this.ButtonValue[(int)value] = resultValue == "-1" ? LanguageReader.GetText("/APPLANG/GENERIC/NONE") : "COM" + resultValue;
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Gets the Playback line in to use.
        /// </summary>
        /// <param name="value">The button index.</param>
        private void SetPlaybackLineDevice(ref object value)
        {
            try
            {
                MixerDeviceInput[] devices = this.CF_getPlaybackDevices();

                CFControls.CFListViewItem[] playbackDevices = new CFControls.CFListViewItem[1 + devices.Length];
                // The None item carries "-1|-1" so the saved value has the same two-part shape as
                // a real device key. The lookup later maps it back to the None text.
                playbackDevices[0] = new CFControls.CFListViewItem(LanguageReader.GetText("/APPLANG/GENERIC/NONE"), "-1|-1", -1, false);
                for (int i = 0; i < devices.Length; i++)
                {
                    // The item value is the device and input numbers joined by "|"; the lookup
                    // helpers build the same string, so this format and theirs must change
                    // together.
                    playbackDevices[i + 1] = new CFControls.CFListViewItem(devices[i].Name, devices[i].MixerDevice.ToString() + "|" + devices[i].MixerInput.ToString(), -1, false);
                }

                object none;
                string resultValue, resultText;

                var result = this.CF_systemDisplayDialog(CF_Dialogs.ListDialog, LanguageReader.GetText(Setup.LanguageSetupSection + "RADIOLINETEXT"), LanguageReader.GetText(Setup.LanguageSetupSection + "INPUTS"),
                    this.ButtonValue[(int)value], out resultValue, out resultText, out none,
                    playbackDevices, false, false, false, false, false, false, 1);


                if (result == DialogResult.OK)
                {
                    // Saved under PBLINEIN, then the button text comes from a fresh lookup of the
                    // saved key rather than the dialog's resultText.
                    this.pluginConfig.WriteField("/APPCONFIG/PBLINEIN", resultValue);
                    this.ButtonValue[(int)value] = this.PlaybackLineDeviceText(resultValue);
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Gets the RX Line-in device ID
        /// </summary>
        /// <param name="value">The button index.</param>
        private void SetRecordLineDevice(ref object value)
        {
            try
            {
                MixerDeviceInput[] devices = this.CF_getRecordDevices();

                CFControls.CFListViewItem[] recordDevices = new CFControls.CFListViewItem[1 + devices.Length];
                // Same None entry and key format as the playback picker, but built from the record
                // device list.
                recordDevices[0] = new CFControls.CFListViewItem(LanguageReader.GetText("/APPLANG/GENERIC/NONE"), "-1|-1", -1, false);
                for (int i = 0; i < devices.Length; i++)
                {
                    recordDevices[i + 1] = new CFControls.CFListViewItem(devices[i].Name, devices[i].MixerDevice.ToString() + "|" + devices[i].MixerInput.ToString(), -1, false);
                }

                object none;
                string resultValue, resultText;

                var result = this.CF_systemDisplayDialog(CF_Dialogs.ListDialog, LanguageReader.GetText(Setup.LanguageSetupSection + "RADIOLINETEXT"), LanguageReader.GetText(Setup.LanguageSetupSection + "INPUTS"),
                    this.ButtonValue[(int)value], out resultValue, out resultText, out none,
                    recordDevices, false, false, false, false, false, false, 1);


                if (result == DialogResult.OK)
                {
                    // Saved under LINEIN, the key CF_setupReadSettings reads for button two.
                    this.pluginConfig.WriteField("/APPCONFIG/LINEIN", resultValue);
                    this.ButtonValue[(int)value] = this.RecordLineDeviceText(resultValue);
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Sets field in the xml for whether the TI buffer should be enabled
        /// </summary>
        /// <param name="value">The value.</param>
        private void SetEnableBuffer(ref object value)
        {
            // Unlike the other handlers, this one has no try/catch. A null value throws on
            // ToString and the exception goes to the caller.
            this.pluginConfig.WriteField("/APPCONFIG/BUFFERDABRADIO", value.ToString());
        }

        /// <summary>
        /// Sets the log events.
        /// </summary>
        /// <param name="value">The value.</param>
        private void SetLogEvents(ref object value)
        {
            // Writes to the same LOGEVENTS key shown on button six; like SetEnableBuffer, it has
            // no exception handling.
            this.pluginConfig.WriteField("/APPCONFIG/LOGEVENTS", value.ToString());
        }

    }

}
