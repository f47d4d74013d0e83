/*
 * Runs a DAB/FM tuner on a serial port as a page of the host media application, turning skin
 * button presses into tuner commands and tuner events into label, button and audio-routing
 * updates. CF_pluginInit builds the radio and wires its events, binds the skin controls and loads
 * settings. The host's load event then opens the port, the radio's initialized event switches it
 * on, and its power-on event routes audio and retunes the saved station. Audio runs either through
 * the host's record buffer or through a mixer line that is unmuted directly, chosen by shared
 * static mode and line fields. Favourites and the current station persist as XML files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using System.Xml;
using System.Windows.Forms;
using centrafuse.Plugins;
using centrafuse.Plugins.CFControls;
using Microsoft.Win32;

namespace DABRadio
{
    /// <summary>
    /// Class for connecting to a Antenna Audio DAB Radio Device
    /// </summary>
    public class DAB : CFPlugin
    {
        #region Constructor
        /// <summary>
        /// Gives the list and both station fields objects before the skin exists, so nothing is
        /// null between construction and CF_localskinsetup, which swaps _favLst for the skin's
        /// list. _favStation is readonly, so this one object is reused for the plugin's life and
        /// tune events overwrite it in place.
        /// </summary>
        public DAB()
        {
            _favLst = new CFListView();
            _favStation = new Station();
            _currentStation = new Station();
            
        }
        #endregion

        #region DAB Radio Methods - Setup

        /// <summary>
        /// DABSetupRadio - Attach events
        /// </summary>
        private void DABSetupRadio()
        {
            // Every handler attached here has a matching removal in DABDestroyRadio, so a new
            // subscription needs both. These handlers are how tuner state reaches this class:
            // tuning, scanning, power and band changes arrive through them, not through return
            // values.
            try
            {
                
                // Only this line names the concrete tuner class; everything else goes through the
                // IDabRadio field.
                _dabRadio = new Venice5.Venice5Slave();
                _dabRadio.DabScanEvent += _DabRadio_DabScanEvent;
                _dabRadio.DabStationPreviewEvent += _DabRadio_DabStationPreviewEvent;
                _dabRadio.DabTuneEvent += _DabRadio_DabTuneEvent;
                _dabRadio.DisplayFaultEvent += _DabRadio_DisplayFaultEvent;
                _dabRadio.FmScanEvent += _DabRadio_FmScanEvent;
                _dabRadio.FmStationNameEvent += _DabRadio_FmStationNameEvent;
                _dabRadio.FmTuneEvent += _DabRadio_FmTuneEvent;
                _dabRadio.RadioBandEvent += _DabRadio_RadioBandEvent;
                _dabRadio.RadioPowerEvent += _DabRadio_RadioPowerEvent;
                _dabRadio.RadioStatusEvent += _DabRadio_RadioStatusEvent;
                _dabRadio.RadioTextEvent += _DabRadio_RadioTextEvent;
                _dabRadio.RadioInitializedEvent += _DabRadio_RadioInitializedEvent;
                _dabRadio.RadioNotFoundEvent += _DabRadio_RadioNotFoundEvent;
                _dabRadio.DabStationsScannedEvent+=_DabRadio_DabStationsScannedEvent;
            }
            catch (Exception e)
            {
                // The short message goes to the plugin log and the full exception text to the host
                // error log.
                WriteLog("DABSetupRadio() - Exception:" + e.Message);
                
                CFTools.writeError(e.ToString());
            }
        }

        /// <summary>
        /// Detach events and destroy radio
        /// </summary>
        private void DABDestroyRadio()
        {
            try
            {
                // Handlers are removed before Close, so events raised while the port shuts down no
                // longer reach this class.
                _dabRadio.DabScanEvent -= _DabRadio_DabScanEvent;
                _dabRadio.DabStationPreviewEvent -= _DabRadio_DabStationPreviewEvent;
                _dabRadio.DabTuneEvent -= _DabRadio_DabTuneEvent;
                _dabRadio.DisplayFaultEvent -= _DabRadio_DisplayFaultEvent;
                _dabRadio.FmScanEvent -= _DabRadio_FmScanEvent;
                _dabRadio.FmStationNameEvent -= _DabRadio_FmStationNameEvent;
                _dabRadio.FmTuneEvent -= _DabRadio_FmTuneEvent;
                _dabRadio.RadioBandEvent -= _DabRadio_RadioBandEvent;
                _dabRadio.RadioPowerEvent -= _DabRadio_RadioPowerEvent;
                _dabRadio.RadioStatusEvent -= _DabRadio_RadioStatusEvent;
                _dabRadio.RadioTextEvent -= _DabRadio_RadioTextEvent;
                _dabRadio.RadioInitializedEvent -= _DabRadio_RadioInitializedEvent;
                _dabRadio.RadioNotFoundEvent -= _DabRadio_RadioNotFoundEvent;
                _dabRadio.DabStationsScannedEvent -=_DabRadio_DabStationsScannedEvent;
                _dabRadio.Close();
                // Dropping the reference and forcing a collection releases the tuner object at
                // once.
                _dabRadio = null;
                GC.Collect();

            }
            catch (Exception e)
            {
                WriteLog("DABSetupRadio() - Exception:" + e.Message);
                CFTools.writeError(e.ToString());
            }
        }

        #endregion

        #region DAB Radio Methods - GUI Update

        #region Timer Ticks and Events

        /// <summary>
        /// Counts 300 ms ticks while a favourites press is held. The third tick, about 900 ms after
        /// the press, stops the timer and suppresses the host's next click sound. The counter stays
        /// at 3 until FavLstSingleClick resets it.
        /// </summary>
        private void TapholdtimerTick(object sender, EventArgs e)
        {
            _taphold++;
            if (_taphold == 3)
            {
                _tapholdtimer.Enabled = false;
                CF_systemCommand(CF_Actions.DISABLENEXTCLICKSOUND, "DISABLENEXTCLICKSOUND");
            }
        }

        private void CfEventsApplicationLoaded(object sender, EventArgs e)
        {

            try
            {
                // Power-up waits for the host's loaded event rather than running in CF_pluginInit.
                // DabRadioPowerUp does nothing when the radio is already on and returns false when
                // no COM port is configured.
                WriteLog("CF_events_applicationLoaded()");

                DabRadioPowerUp();
                CF_updateBufferStatus(PluginName, true);
            }
            catch (Exception ex)
            {
                WriteLog("CF_events_applicationLoaded() EXCEPTION " + ex.Message);
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        private void CfEventsApplicationClosing(object sender, EventArgs e)
        {
            try
            {
                // Only logs. The radio is powered down in CF_pluginClose, not here.
                WriteLog("CF_events_applicationClosing()");
            }
            catch (Exception ex)
            {
                WriteLog("CF_events_applicationClosing() EXCEPTION " + ex.Message);
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        #endregion

        public override void CF_pluginInit()
        {
            try
            {
                // WriteLog returns silently while pluginConfig is null or LOGEVENTS is missing or
                // false, so early log lines can be dropped.
                CF3_initPlugin(PluginName, true);
                WriteLog("CF_pluginInit");

                // Three ticks from a press on the favourites list make a long press.
                _tapholdtimer = new System.Windows.Forms.Timer { Interval = 300 };
                // The tick only counts. FavLstMouseDown starts the timer and FavLstSingleClick
                // stops it and resets the count.
                _tapholdtimer.Tick += TapholdtimerTick;
                // One-shot: holds a DAB preview prompt on the station text for three seconds.
                _clearStationTextflagTimer = new System.Windows.Forms.Timer { Interval = 3000 };
                // The tick handler disables the timer and clears _isStationTextUpdateInhibited,
                // ending the hold that UpdateStationTextImmediate starts.
                _clearStationTextflagTimer.Tick += ClearStationTextflagTimerTick;

                // The radio comes first, because a first run's LoadFavourites saves its current
                // station; the skin's list replaces _favLst before LoadSettings fills it.
                DABSetupRadio();
                CF_localskinsetup();
                // Reads every config value into the static fields and CF_params, then rebuilds the
                // favourites list. CF_pluginShowSetup calls it again after the dialog.
                LoadSettings();

                // Host and system events are attached last, so the power-up on load and the
                // suspend handling never run before the settings, COM port and line fields are
                // loaded. PowerModeChanged is a static event, so the handler keeps this instance
                // referenced until it is removed.
                CF_events.applicationLoaded += CfEventsApplicationLoaded;
                CF_events.applicationClosing += CfEventsApplicationClosing;
                SystemEvents.PowerModeChanged += SystemEventsPowerModeChanged;
            }
            catch (Exception ex)
            {
                WriteLog("CF_pluginInit EXCEPTION " + ex.Message);
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        public override void CF_localskinsetup()
        {
            WriteLog("CF_localskinsetup");

            // Binds the plugin to its skin section; the controls fetched below come from that
            // section.
            CF3_initSection(PluginName);

            // Get controls declared in skin

            // Get listview item from skin file
            _favLst = listviewArray[0];
            // Handlers go on the skin's list instance; the constructor's placeholder gets none.
            _favLst.SelectedIndexChanged += FavLstSelectedIndexChanged;
            _favLst.SingleClick += FavLstSingleClick;
            _favLst.SingleClickAlways = true;
            // MouseDown starts the long-press timer and SingleClick tunes and then resets it, so
            // together they tell a tap from a hold.
            _favLst.MouseDown += FavLstMouseDown;
            
            CF_updateText("FREQ", "");

            // The tuning buttons read _dabRadio.Band when clicked and send the DAB or FM form of
            // their command, so one button serves both bands.
            CF_createButtonClick("DabFM", DabFmClick);
            CF_createButtonClick("Scan", ScanClick);
            CF_createButtonClick("Tune", TuneClick);
            CF_createButtonClick("BackTune", BacktuneClick);
            CF_createButtonClick("ForwardTune", FwdtuneClick);
            CF_createButtonClick("ForwardFineTune", FwdFineTuneClick);
            CF_createButtonClick("BackFineTune", BackFineTuneClick);
            // Paging buttons take two handlers: the press starts continuous paging of the
            // favourites list and the click on release stops it.
            CF_createButtonEvents("PAGEUP", PageupClick, PageupDown);
            CF_createButtonEvents("PAGEDOWN", PagedownClick, PagedownDown);
            CF_createButtonClick("ADD", AddfavBtnClick);
            CF_createButtonClick("STEREO", StereoClick);
        }

        public override void CF_pluginShow()
        {
            try
            {
                WriteLog("CF_pluginShow");
                // Force focus on snes focusable control
                _favLst.Focus();
                Visible = true;
            }
            catch (Exception ex)
            {
                WriteLog("CF_pluginShow EXCEPTION");
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        public override void CF_pluginClose()
        {
            try
            {
                WriteLog("CF_pluginClose");
                // The station and playing flag are saved while the radio is still on.
                // SaveDabCurrentAudio reads _dabRadio.CurrentStation and _isDabPlaying, and the
                // power-off event clears that flag.
                if (_dabRadio.Power == RadioState.RadioOn)
                {
                    SaveDabCurrentAudio();
                    DabRadioPowerDown();
                }
                
                // In direct mode the line is muted when the plugin closes. In buffered mode the
                // host handles audio.
                if(!_isBufferDabRadio && _dabRadioLineDev!="")
                {
                    WriteLog("CF_pluginClose():  Calling CF_setMixerMute(true)");
                    // An empty device name means no line was configured, so there is nothing to
                    // mute.
                    CF_setMixerMute(_dabRadioLineDev, _dabRadioLine, true,true);
                }
                
                
            }
            catch (Exception ex)
            {
                WriteLog("CF_pluginClose EXCEPTION");
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        private void SystemEventsPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            try
            {
                WriteLog("SystemEvents_PowerModeChanged()");

                // On suspend, the station and playing flag are saved and the radio is switched
                // off. _isPlayWhenResume records that it was on so that CF_pluginResume can
                // restart it.
                if (e.Mode == PowerModes.Suspend)
                {
                    // Lets queued window messages run before the suspend work starts.
                    Application.DoEvents();
                    WriteLog("PowerMode Change: " + e.Mode);
                    // _isCFSuspending makes CF_pluginPause skip its mute while the radio is being
                    // shut down for suspend.
                    _isCFSuspending = true;
                    _isCFResuming = false;

                    if (_dabRadio.Power == RadioState.RadioOn)
                    { 
                        SaveDabCurrentAudio();
                        DabRadioPowerDown();
                        _isPlayWhenResume = true;
                    }
                    // Marking first run makes setup changes skip their live rerouting until
                    // RadioInitializedEvent clears the flag after the next power-up.
                    _isFirstrun = true;
                }
                else if (e.Mode == PowerModes.Resume)
                {
                    WriteLog("PowerMode Change: " + e.Mode);
                    _isCFSuspending = false;
                    _isCFResuming = true; 
                    // Resume reopens the port, and the rest of start-up continues through the
                    // radio's initialized and power events. The half-second sleep follows the open
                    // before startupAudio is considered.
                    DabRadioPowerUp();
                    Application.DoEvents();
                    Thread.Sleep(500);
                    // The radio-off event clears _isDabPlaying, so this is true only if the radio
                    // was still marked playing when resume arrived.
                    if (_isDabPlaying)
                    {
                        WriteLog("   _isDabPlaying=TRUE startupAudio");
                        CF_params.startupAudio = true;
                    }
                }
                else
                {
                    WriteLog("** Unhandled PowerMode Change: " + e.Mode);
                }
            }
            catch (Exception ex)
            {
                WriteLog("CF_events_CFPowerModeChanged EXCEPTION");
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Return the configuration XML default file for this plugin
        /// </summary>
        /// <returns></returns>
        public override string CF_pluginDefaultConfig()
        {
            // COMPORT -1 means no port, so DabRadioPowerUp refuses to open one. The empty LINEIN
            // and PBLINEIN have no second part when split on '|', so LoadSettings rewrites them as
            // "-1|-1". ISDABPLAYING is kept current by SaveDabCurrentAudio.
            return "<APPCONFIG>\r\n" +
                        "    <SKIN>Clean</SKIN>\r\n" +
                        "    <APPLANG>English</APPLANG>\r\n" +
                        "    <ISMONO>False</ISMONO>\r\n" +
                        "    <CURRENTSTATIONINDEX>0</CURRENTSTATIONINDEX>\r\n" +
                        "    <BUFFERDABRADIO>True</BUFFERDABRADIO>\r\n" +
                        "    <LOGEVENTS>False</LOGEVENTS>\r\n" +
                        "    <PBLINEIN></PBLINEIN>\r\n" +
                        "    <LINEIN></LINEIN>\r\n" +
                        "    <COMPORT>-1</COMPORT>\r\n" +
                        "    <SECTION>ALL</SECTION>\r\n" +
                        "    <INFO>0</INFO>\r\n" +
                        "    <ISDABPLAYING>False</ISDABPLAYING>\r\n" +
                    "</APPCONFIG>\r\n";
        }

        /// <summary>
        /// Show the setup dialog
        /// </summary>
        /// <returns></returns>
        public override DialogResult CF_pluginShowSetup()
        {
            // Shows the setup dialog modally. On OK it reloads the config, compares the old and
            // new COM port, line and buffering settings, and reroutes running audio to match. Any
            // other result leaves the settings untouched.
            WriteLog("CF_pluginShowSetup");
            var result = DialogResult.Cancel;
            try
            {
                var setup = new Setup(MainForm, pluginConfig, pluginLang);
                result = setup.ShowDialog();
                var restartFlag = false;
                if (result == DialogResult.OK)
                {
                    //reload plugin configuration
                    WriteLog("    CF_loadConfig using configuration file: " + Configfile);
                    // Re-reads the file the dialog wrote. The static fields keep their previous
                    // values until LoadSettings runs below.
                    CF_loadConfig(Configfile);

                    restartFlag = false;
                    //record settings baseline       
                    var isBufferDabRadioOld = _isBufferDabRadio;
                    // A baseline of the previous mode, line and port, taken before LoadSettings
                    // overwrites the static fields.
                    var dabRadioLineDevOld = _dabRadioLineDev;
                    var dabRadioLineOld = _dabRadioLine;
                    var dabRadioComPortOld = _dabRadioComPort;
                    // The new port is read straight from the config so that it can be compared
                    // before LoadSettings replaces _dabRadioComPort. For example, old 3 and new 5
                    // take the restart branch. int.Parse throws on a non-number, which the outer
                    // catch handles.
                    var dabRadioSetupComPort = int.Parse(pluginConfig.ReadField("/APPCONFIG/COMPORT"));
                    
                    WriteLog("Com Port set to COM" + dabRadioSetupComPort);
                    // _infoDisplay is also set here, and LoadSettings sets it again below.
                    _infoDisplay = int.Parse(pluginConfig.ReadField("/APPCONFIG/INFO"));
                    WriteLog("Dab Radio info = " + _infoDisplay);
                    
                    // check if dab radio com port changed and need to restart radio
                    if (!_isFirstrun && dabRadioComPortOld != dabRadioSetupComPort)
                    {
                        // A port change only acts once the radio has been initialized. During
                        // first run the new port is simply picked up by LoadSettings and used at
                        // the next power-up.
                        WriteLog("SETTINGS CHANGE:  T1");

                        if (_isDabPlaying)
                        {
                            //force buffering off and CF_setMixerMute to save current device and line
                            //we need to turn off autoplay the dabRadioPowerDown will start it up again later
                            if (_isBufferDabRadio)
                            {
                                // Buffered: stop the buffer, point recording at the current line
                                // and restart buffering before the power-down.
                                CF_clearRecordBuffer(false);
                                CF_initRecord(_dabRadioLineDev, _dabRadioLine);
                                CF_clearRecordBuffer(true);
                            }
                            else
                            {
                                CF_setMixerMute(_dabRadioLineDev, _dabRadioLine, false, true);
                            }
                            
                            // Restart only if the radio was playing. A stopped radio stays off on
                            // the new port until the next power-up.
                            restartFlag = true;
                        }

                        _isDabPlaying = false;
                        DabRadioPowerDown();
                        // Setting first run also skips the line and buffer rerouting below; the
                        // restarted radio's power-on event sets up routing instead.
                        _isFirstrun = true;
                    }                    
                    
                    // LoadSettings reads ISDABPLAYING, which is written only when the station is
                    // saved, so the live playing flag is kept across the reload and restored after
                    // it.
                    var tmpPowerVal = _isDabPlaying;
                    //update plugin settings
                    LoadSettings();
                    _isDabPlaying = tmpPowerVal;

                    if (restartFlag)
                    {
                        // Power-up comes after LoadSettings, so Open uses the new port number. The
                        // sleep gives the open 1.5 s before the dialog returns.
                        DabRadioPowerUp();
                        Thread.Sleep(1500);
                    }
                    
                    // Live rerouting runs only after initialization, and only when the port did
                    // not change.
                    if (!_isFirstrun)
                    {
                        // A line change is handled here only when the buffering mode is unchanged;
                        // a mode change is handled in the next block, which already targets the
                        // new line. For example, direct mode moving from line A to line B mutes A
                        // and unmutes B.
                        if((dabRadioLineDevOld != _dabRadioLineDev || dabRadioLineOld != _dabRadioLine) 
                            && _isDabPlaying && isBufferDabRadioOld == _isBufferDabRadio)
                        {
                            WriteLog("SETTINGS CHANGE:  Changing LineIn Opt Line= " + _dabRadioLineDev);
                            //we need to mute the old DAB radio line

                            if (!_isBufferDabRadio)
                            {
                                //buffer is off, so mute the old line and play the new line directly
                                CF_setMixerMute(dabRadioLineDevOld, dabRadioLineOld, true);
                                CF_setMixerMute(_dabRadioLineDev, _dabRadioLine, false);
                            }
                            else
                            {
                                // Buffered: the buffer is stopped, recording moves to the new line
                                // and buffering restarts.
                                CF_clearRecordBuffer(false);
                                CF_initRecord(_dabRadioLineDev, _dabRadioLine);
                                CF_clearRecordBuffer(true);
                            }   
                        }
                    
                        if (isBufferDabRadioOld != _isBufferDabRadio)
                        {
                            WriteLog("SETTINGS CHANGE:  Changing Buffer Opt Buffer= " + _isBufferDabRadio + ", dabPlaying = " + _isDabPlaying);
                            // The host is told the new mode whether or not the radio plays; audio
                            // is rerouted below only when it does.
                            CF_params.audioBuffer = _isBufferDabRadio;

                            //only do this if the plugin is playing!
                            if (_isDabPlaying)
                            {
                                // Buffer to direct: stop buffering and unmute the line, which
                                // LoadSettings has now set to the playback device.
                                if (isBufferDabRadioOld)    //changing from buffer to non-buffer
                                {
                                    CF_clearRecordBuffer(false);
                                    CF_setMixerMute(_dabRadioLineDev, _dabRadioLine, false, true);
                                    CF_updateBufferStatus(CF_params.pluginName, _isBufferDabRadio);
                                }
                                else                        //changing from non-buffer to buffer
                                {
                                    // Direct to buffer: mute the old direct line, then record from
                                    // the new record line and start buffering.
                                    CF_updateBufferStatus(CF_params.pluginName, _isBufferDabRadio);
                                    
                                    CF_setMixerMute(dabRadioLineDevOld, dabRadioLineOld, true, true); 
                                    CF_initRecord(_dabRadioLineDev, _dabRadioLine);
                                    CF_clearRecordBuffer(true);
                                }
                            }
                        }
                        _isFirstrun = false;
                    }


                }
                // Runs only when no exception occurred; the dialog result is returned either way.
                setup.Close();

            }
            catch (Exception e)
            {
                CFTools.writeError(e.ToString());
            }
            return result;
        }

        public override void CF_pluginPause()
        {
            try
            {
                WriteLog("CF_pluginPause()");
                // There is nothing to mute without a configured line, and during suspend the radio
                // is already being shut down.
                if (_dabRadioLineDev == "" || _isCFSuspending) return;
                if (_isDabPlaying)
                {
                    // Pause mutes only the line. The radio stays on and tuned, so resume just
                    // unmutes.
                    CF_setMixerMute(_dabRadioLineDev, _dabRadioLine, true, true);
                }
            }
            catch (Exception e)
            {
                WriteLog("CF_pluginPause() EXCEPTION");
                CFTools.writeError(e.Message, e.StackTrace);
            }
        }

        public override void CF_pluginResume()
        {
            try
            {
                WriteLog("CF_pluginResume");
                // Without a configured line, resume does nothing, not even the power-up.
                if (_dabRadioLineDev == "") return;
                WriteLog("CF_pluginResume():  isCFResuming = " + _isCFResuming);
                // After a system resume that interrupted playback, the radio is restarted and the
                // method returns without unmuting, because the power-on event unmutes the line
                // itself. Both flags are cleared so that a later resume takes the normal path.
                if (!_isDabPlaying && _isCFResuming && _isPlayWhenResume)
                {
                    WriteLog("PowerMode Change: playWhenResume = " + _isPlayWhenResume);
                    _isPlayWhenResume = false;
                    _isCFResuming = false;
                    DabRadioPowerUp();
                    return;
                }
                WriteLog("CF_pluginResume():  dabPlaying = " + _isDabPlaying+", _isBufferDabRadio = "+ _isBufferDabRadio);
                WriteLog("CF_pluginResume(): Sending UNMUTE command");
                // Normal resume: the power-up does nothing when the radio is already on, and the
                // unmute undoes CF_pluginPause.
                DabRadioPowerUp();
                CF_setMixerMute(_dabRadioLineDev, _dabRadioLine, false, true);
            }
            catch (Exception e)
            {
                CFTools.writeError("CF_pluginResume:" + e.Message, e.StackTrace);
            }                
        }

        public override string CF_pluginCMLData(CF_CMLTextItems textitem)
        {
            
            try
            {
                // Maps the host's text requests onto the latest radio text and station name.
                // _stationName holds the FM RDS name or a status such as "DAB Scanning..." or
                // "RADIO NOT FOUND"; DAB tune events do not set it.
                switch (textitem)
                {
                    case CF_CMLTextItems.track:
                        return _stationText;
                    case CF_CMLTextItems.artist:
                        return "";
                    case CF_CMLTextItems.album:
                        return "";
                    case CF_CMLTextItems.playlist:
                        return _stationName;
                    case CF_CMLTextItems.ALL:
                        return _stationName;
                    default:
                        return "Default";
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);                
            }
            // Reached only when the switch threw.
            return "Return String";
        }

        #endregion

        #region Plugin Methods

        /// <summary>
        /// Load the current settings for this plugin
        /// </summary>
        private void LoadSettings()
        {
            // Each setting is read in its own try, so one bad value falls back to its default
            // without stopping the rest. The defaults are buffering off, mono off, playing off,
            // info 1 and COM port -1. A bad LOGEVENTS leaves CF_params.pluginLogEvents unchanged.
            WriteLog("LoadSettings");

            //set plugin disaply name
            CF_params.displayName = pluginLang.ReadField(LanguageAppSection + "DISPLAYNAME");
            WriteLog("New display name = " + CF_params.displayName);

            //Check to see if DABradio should be bufferd or directly sent to the speaker
            try
            {
                // Boolean.Parse accepts only True or False, in any letter case and with
                // surrounding spaces; anything else lands in the catch.
                _isBufferDabRadio = Boolean.Parse(pluginConfig.ReadField(ConfigSection + "BUFFERDABRADIO"));
            }
            catch (Exception e)
            {
                WriteLog("_isBufferDabRadio Exception: " + e.Message + "Stack Trace:" + e.StackTrace);
                CFTools.writeError("LoadSettings:" + e.Message, e.StackTrace);
                _isBufferDabRadio = false;
            }

            //determine if the device is working in mono mode
            try
            {
                _isDeviceMono = Boolean.Parse(pluginConfig.ReadField(ConfigSection + "ISMONO"));
            }
            catch (Exception e)
            {
                WriteLog("_isDeviceMono Exception: " + e.Message + "Stack Trace:" + e.StackTrace);
                CFTools.writeError("LoadSettings:" + e.Message, e.StackTrace);
                _isDeviceMono = false;
            }


            //Setup centrafuse to log plugin events - must be set first!
            try
            {
                CF_params.pluginLogEvents = Boolean.Parse(pluginConfig.ReadField(ConfigSection + "LOGEVENTS"));
            }
            catch (Exception e)
            {
                WriteLog("CF_params.pluginLogEvents Exception: " + e.Message + "Stack Trace:" + e.StackTrace);
                CFTools.writeError("LoadSettings:" + e.Message, e.StackTrace);
            }


            // Check if dabradio is playing
            try
            {
                // The playing state saved by SaveDabCurrentAudio. CF_pluginShowSetup keeps its
                // live value across this reload.
                _isDabPlaying = Boolean.Parse(pluginConfig.ReadField(ConfigSection + "ISDABPLAYING"));
                                
            }
            catch (Exception e)
            {
                WriteLog("_isDabPlaying Exception: " + e.Message + "Stack Trace:" + e.StackTrace);
                CFTools.writeError("LoadSettings:" + e.Message, e.StackTrace);
                _isDabPlaying = false;
            }


            //get dab line in device
            try
            {
                // LINEIN holds "device|line". A value without '|' throws at index 1, and the catch
                // writes "-1|-1" back to the config.
                CF_params.recordDevice = pluginConfig.ReadField(ConfigSection + "LINEIN").Split('|')[0];
                CF_params.recordLine = pluginConfig.ReadField(ConfigSection + "LINEIN").Split('|')[1];
            }
            catch
            {
                pluginConfig.WriteField(ConfigSection + "LINEIN", "-1|-1", true);
                _dabRadioLineDev = "";
                _dabRadioLine = "";
            }

            // Copy the />Recording/ device across (used by centrafuse) 
            _dabRadioLine = CF_params.recordLine;
            // These copies run after both the try and the catch, so the fields end up with
            // whatever CF_params.recordDevice and recordLine hold, and the "" set in the catch
            // does not survive.
            _dabRadioLineDev = CF_params.recordDevice;

            WriteLog("_isBufferDabRadio=" + _isBufferDabRadio);
            // The host's buffer flag and status follow the BUFFERDABRADIO value read above.
            CF_params.audioBuffer = _isBufferDabRadio;
            CF_updateBufferStatus(PluginName, _isBufferDabRadio);


            // Get PBLINEIN information from config
            try
            {
                // PBLINEIN has the same "device|line" form; on failure the playback device and
                // line become empty.
                CF_params.playbackDevice = pluginConfig.ReadField(ConfigSection + "PBLINEIN").Split('|')[0];
                CF_params.playbackLine = pluginConfig.ReadField(ConfigSection + "PBLINEIN").Split('|')[1];
            }
            catch
            {
                pluginConfig.WriteField(ConfigSection + "PBLINEIN", "-1|-1", true);             
                CF_params.playbackDevice = "";
                CF_params.playbackLine = "";
            }

            // Copy the player device across
            if (!_isBufferDabRadio)
            {
                // Direct mode mutes and unmutes the playback line, so the line fields switch to
                // it; in buffered mode they keep the record line used by CF_initRecord. Every
                // later mute, unmute and record call goes through these two fields.
                _dabRadioLineDev = CF_params.playbackDevice;
                _dabRadioLine = CF_params.playbackLine;
            }

            // Configure the display Info LED Settings
            try
            {
                var info = pluginConfig.ReadField(ConfigSection + "INFO");
                WriteLog("_infoDisplay is: "+info);
                // INFO must be an integer; a non-number falls back to 1.
                _infoDisplay = int.Parse(info);
                
                
            }
            catch (Exception e)
            {
                WriteLog("_infoDisplay Exception: " + e.Message + "Stack Trace:" + e.StackTrace);
                CFTools.writeError("LoadSettings:" + e.Message, e.StackTrace);
                _infoDisplay = 1;
            }

            // Get the com port configured for the radio connection
            try
            {
                // -1 marks no port, and DabRadioPowerUp checks for it before opening.
                _dabRadioComPort = int.Parse(pluginConfig.ReadField(ConfigSection + "COMPORT"));
            }
            catch (Exception e)
            {
                WriteLog("_dabRadioComPort Exception: " + e.Message + "Stack Trace:" + e.StackTrace);
                CFTools.writeError("LoadSettings:" + e.Message, e.StackTrace);
                _dabRadioComPort = -1;
            }
            WriteLog("DAB Radio com port is COM" + _dabRadioComPort);

            SetIcon();

            try
            {
                CF_params.settingsDisplayName = pluginLang.ReadField(LanguageAppSection + "TITLE");

                // LoadFavourites also sets _currentStation from Persistence.xml, the station that
                // RadioPowerEvent retunes when the radio comes on.
                _favStationsList = LoadFavourites();
                WriteLog("_favStationsList loaded with " + _favStationsList.Count + " favourite stations.");
                // The list is refilled, so a reload through setup does not add the favourites again.
                _favLst.Items.Clear();
                // Rows are added in list order, so row i of _favLst is _favStationsList[i].
                // FavLstSingleClick relies on that match.
                foreach (Station s in _favStationsList)
                {
                    var item = new CFListViewItem(s.StationName, "MainPanel");
                    _favLst.Items.Add(item);
                }
                _favLst.Invalidate();

                 // Update header label
                UpdateListHeader("Stations");
            }
            catch (Exception e)
            {
                WriteLog("LoadSettings (final section) Exception: " + e.Message + "Stack Trace:" + e.StackTrace);
                CFTools.writeError("LoadSettings:" + e.Message, e.StackTrace);
            }
            WriteLog("LoadSettings - done.");
        }

        public void SaveFavourites(List<Station> fs)
        {
            try
            {
                // Rewrites favourites.xml with the whole list on each call, and FileMode.Create
                // truncates an existing file. The Plugins\DAB folder must already exist, and
                // failures are only logged.
                WriteLog("SaveFavourites() favourites");
                var ser = new System.Xml.Serialization.XmlSerializer(typeof(List<Station>));
                System.IO.Stream writer = new System.IO.FileStream(CFTools.AppDataPath + "\\Plugins\\DAB\\favourites.xml", System.IO.FileMode.Create);
                ser.Serialize(writer, fs);
                writer.Close();
            }
            catch (Exception ex)
            {
                WriteLog("SaveFavourites() favourites EXCEPTION: " + ex.ToString());
            }            

        }

        public List<Station> LoadFavourites()
        {
            // Loads Persistence.xml into _currentStation and returns the favourites from
            // favourites.xml. A missing file is created: Persistence.xml from the radio's current
            // station, favourites.xml as an empty list. A file that fails to deserialize leaves
            // _currentStation unchanged or yields an empty list.
            WriteLog("LoadFavourites()");

            // Load persistence data first
            if (System.IO.File.Exists(CFTools.AppDataPath + "\\Plugins\\DAB\\Persistence.xml"))
            {
                try
                {
                    WriteLog("LoadFavourites() Persistence - deserialize");
                    var ser = new System.Xml.Serialization.XmlSerializer(typeof(Station));
                    Station s;
                    using (System.IO.Stream reader = new System.IO.FileStream(CFTools.AppDataPath + "\\Plugins\\DAB\\Persistence.xml", System.IO.FileMode.Open))
                        s = (Station)ser.Deserialize(reader);
                    _currentStation = s.Clone();
                    WriteLog("   Current station from persistence is "+_currentStation.StationName);
                    
                }
                catch (Exception ex)
                {
                    WriteLog("LoadFavourites() Persistence EXCEPTION: " + ex.ToString());
                }
            }
            else
            {
                // With no persistence file, the radio's current station is saved to create one,
                // which needs _dabRadio to exist at this point.
                SaveDabCurrentAudio();
            }

            var favs = new List<Station>();

            // Load favorites from file
            if (System.IO.File.Exists(CFTools.AppDataPath + "\\Plugins\\DAB\\favourites.xml"))
            {
                try
                {
                    WriteLog("LoadFavourites() favourites - deserialize");
                    var ser = new System.Xml.Serialization.XmlSerializer(typeof(List<Station>));
                    using (System.IO.Stream reader = new System.IO.FileStream(CFTools.AppDataPath + "\\Plugins\\DAB\\favourites.xml", System.IO.FileMode.Open))
                        favs = (List<Station>)ser.Deserialize(reader);
                }
                catch (Exception ex)
                {
                    WriteLog("LoadFavourites() favourites EXCEPTION: " + ex);
                }

            }
            else
            {
                // Writes an empty list so that the next load finds a file.
                SaveFavourites(favs);
            }
            return favs;
        }


        public static string ConvertMinutes(double duration)
        {
            try
            {
                // Splits a count of seconds into hours, minutes and seconds: 3725 gives "01:02:05"
                // and 125 gives "02:05", with hours shown only when non-zero. TimeSpan.FromSeconds
                // throws on NaN or out-of-range values, and the catch then returns "-1".
                int hh = TimeSpan.FromSeconds(duration).Hours;
                int mm = TimeSpan.FromSeconds(duration).Minutes;
                int ss = TimeSpan.FromSeconds(duration).Seconds;

                if (hh > 0)
                {
                    return String.Format("{0:d2}:{1:d2}:{2:d2}", hh, mm, ss);
                }
                return String.Format("{0:d2}:{1:d2}", mm, ss);
            }
            catch
            {
                return "-1";
            }
        }


        #endregion

        #region Write Log

        private delegate void WriteLogDelegate(string msg);

        private void WriteLog(string msg)
        {

            // Off the UI thread, the call is re-posted with BeginInvoke and returns at once, so
            // the line is written later on the UI thread.
            if (InvokeRequired)
            {
                BeginInvoke(new WriteLogDelegate(WriteLog), msg);
                return;
            }
            try
            {
                // LOGEVENTS is re-read on every call, so logging follows config changes without a
                // reload. Any failure prints a marker to the debug output instead of throwing.
                if (pluginConfig == null) return;
                if (!pluginConfig.FieldExists(ConfigSection + "LOGEVENTS")) return;
                if (!Boolean.Parse(pluginConfig.ReadField(ConfigSection + "LOGEVENTS"))) return;
                CFTools.writeModuleLog(msg, Logfile);
                Debug.Print(msg);
            }
            catch
            {
                Debug.Print(@"************** WriteLog caught an exception **************");
            }
        }

        #endregion

        #region GUI DAB Plugin Methods



        /// <summary>
        /// Stereo button click event
        /// </summary>
        private void StereoClick(object sender, MouseEventArgs e)
        {
            // is it Fm?
            if (_dabRadio.Band == RadioBand.FM)
                HandleStereoClick();
        }

        /// <summary>
        /// Handle the Stereo button click event
        /// </summary>
        private void HandleStereoClick()
        {
            // Toggles between forced mono and automatic stereo, lighting the button while mono is
            // forced. ISMONO is saved at once, so LoadSettings restores the choice on the next
            // start.
            WriteLog("StereoClick");

            try
            {
                if (_isDeviceMono)          //is in MONO?
                {                    
                    WriteLog("Stereo Auto");
                    _dabRadio.FMAuto();
                    _isDeviceMono = false;
                    CF_setButtonOff("STEREO");
                    CF_updateButtonText("STEREO", pluginLang.ReadField(LanguageAppSection + "STEREO"));
                }
                else
                {
                    WriteLog("Mono");
                    _dabRadio.FMMono();
                    _isDeviceMono = true;
                    CF_setButtonOn("STEREO");
                    CF_updateButtonText("STEREO", pluginLang.ReadField(LanguageAppSection+"MONO"));
                }
                //record mono setting to config
                pluginConfig.WriteField(ConfigSection + "ISMONO", (_isDeviceMono ? "True" : "False"));
                pluginConfig.Save();
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.ToString());
            }


        }

        /// <summary>
        /// Update DAB Stereo button
        /// </summary>
        private void UpdateDabStereoGUI()
        {
            // Sends the mono or auto command that matches _isDeviceMono, sets the button to match,
            // and pauses 200 ms after the command. It runs on power-on and on each DAB status
            // event, so the radio is given the stored choice each time.
            try
            {

                WriteLog("UpdateDabStereoGUI");

                // Check if device known to be in mono?
                if (_isDeviceMono)
                {    
                    CF_setButtonOn("STEREO"); //Change Skin Background Image
                    CF_updateButtonText("STEREO", pluginLang.ReadField(LanguageAppSection + "MONO"));
                    _dabRadio.FMMono();
                    Thread.Sleep(200);
                }
                else
                {
                    CF_setButtonOff("STEREO");
                    CF_updateButtonText("STEREO", pluginLang.ReadField(LanguageAppSection + "STEREO"));
                    _dabRadio.FMAuto();
                    Thread.Sleep(200);
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.ToString());
            }
        }


        /// <summary>
        /// DAB/FM button click event
        /// </summary>
        private void DabFmClick(object sender, MouseEventArgs e)
        {
            // The labels are refreshed before the switch, so they still show the old band.
            // RadioBandEvent calls UpdateDabFmGUI again once the radio reports the new band.
            UpdateDabFmGUI();
            if (_dabRadio.Band == RadioBand.FM)
            {
                WriteLog("Selecting DAB");
                _dabRadio.RadioDAB();
            }
            else
            {
                WriteLog("Selecting FM");
                _dabRadio.RadioFM();
            }
        }





        /// <summary>
        /// Update the DAB FM
        /// </summary>
        private void UpdateDabFmGUI()
        {
            try
            {
                WriteLog("UpdateDabFmGUI");
                // DAB lights the DabFM button and uses the DABTUNE label for Tune; FM turns the
                // button off and uses TUNE.
                if (_dabRadio.Band == RadioBand.DAB)
                {
                    CF_updateText("LBLTEXT", pluginLang.ReadField(LanguageAppSection + "DAB")); 
                    CF_updateButtonText("DabFM", pluginLang.ReadField(LanguageAppSection + "DAB"));
                    CF_updateButtonText("Tune", pluginLang.ReadField(LanguageAppSection + "DABTUNE"));
                    CF_setButtonOn("DabFM");
                }
                else
                {
                    CF_updateText("LBLTEXT", pluginLang.ReadField(LanguageAppSection + "FM"));
                    CF_updateButtonText("DabFM", pluginLang.ReadField(LanguageAppSection + "FM"));    
                    CF_updateButtonText("Tune", pluginLang.ReadField(LanguageAppSection + "TUNE"));
                    CF_setButtonOff("DabFM");
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.ToString());
            }
        }



        /// <summary>
        /// Scan button click event
        /// </summary>
        private void ScanClick(object sender, MouseEventArgs e)
        {
            WriteLog("SCAN_Click");
            try
            {
                CF_updateText("LBLTEXT", pluginLang.ReadField(LanguageAppSection + "SCAN"));
                // DAB runs a full scan, reported by DabScanEvent and DabStationsScannedEvent. FM
                // scans upward, with progress from FmScanEvent.
                if (_dabRadio.Band == RadioBand.DAB)
                {
                    _dabRadio.DABScan();
                }
                else
                {
                    _dabRadio.FMScanUp();
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.ToString());
            }
        }

        /// <summary>
        /// Tune button click event
        /// </summary>
        private void TuneClick(object sender, MouseEventArgs e)
        {
            WriteLog("TUNE_Click");
            try
            {
                CF_updateText("LBLTEXT",pluginLang.ReadField(LanguageAppSection + "TUNE"));
                //Tune / Seek Event Handler
                if (_dabRadio.Band == RadioBand.FM)
                {
                    string text;
                    string resultText;
                    // FM: a numeric keypad asks for MHz. The keypad's '*' and '#' both become the
                    // decimal point, so "97*3" becomes "97.3".
                    CF_systemDisplayDialog(CF_Dialogs.KEYBOARDNUMERIC, "Enter Frequency MHz", out text, out resultText);
                    resultText = resultText.Replace("*", ".");
                    resultText = resultText.Replace("#", ".");
                    // The typed text is stored as the frequency before conversion, so it stays
                    // even if the conversion below throws.
                    _stationFreq = resultText;
                    // The value is in MHz, read with its point whatever the locale, and scaled to
                    // kHz. 97.3 becomes 97300, and Convert.ToInt32 rounds, so the float error from
                    // 97.3*1000 does not drop it to 97299. Empty or non-numeric input throws and is
                    // caught below.
                    var freq = Convert.ToDouble(resultText, System.Globalization.CultureInfo.InvariantCulture);
                    freq *= 1000;
                    var iFreq = Convert.ToInt32(freq);
                    WriteLog("TUNE_Click: resulttext= " + resultText + " iFreq KHz= " + iFreq);

                    // force output mute and clear buffer
                    if (_isBufferDabRadio)
                    {
                        WriteLog("Calling CF_clearRecordBuffer(true)");
                        CF_clearRecordBuffer(true);
                    }

                    // The radio takes the frequency in kHz, so 97.3 MHz is sent as 97300.
                    _dabRadio.FMTuneFreq(iFreq);
                }
                else
                {
                    // force output mute and clear buffer
                    if (_isBufferDabRadio)
                    {
                        WriteLog("Calling CF_clearRecordBuffer(true)");
                        CF_clearRecordBuffer(true);
                    }
                    // DAB has no number entry; DABTuneStation is called without an argument after
                    // the same buffer clear.
                    _dabRadio.DABTuneStation();
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.ToString());
            }
        }

        /// <summary>
        /// Backtune button click event
        /// </summary>
        private void BacktuneClick(object sender, MouseEventArgs e)
        {
            try
            {
                // DAB jumps to the first station in the radio's list; FM scans downward.
                if (_dabRadio.Band == RadioBand.DAB)
                {
                    WriteLog("Back tune DAB");
                    _dabRadio.DABStationFirst();
                }
                else
                {
                    WriteLog("Back tune FM");
                    _dabRadio.FMScanDown();
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.ToString());
            }
        }

        /// <summary>
        /// Forward tune button click event
        /// </summary>
        private void FwdtuneClick(object sender, MouseEventArgs e)
        {
            WriteLog("");
            try
            {
                // DAB jumps to the last station; FM scans upward, the same call the FM scan button
                // makes.
                if (_dabRadio.Band == RadioBand.DAB)
                {
                    WriteLog("Forward tune DAB");
                    _dabRadio.DABStationLast();
                }
                else
                {
                    WriteLog("Forward tune FM");
                    _dabRadio.FMScanUp();
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.ToString());
            }
        }

        /// <summary>
        /// Forward FINE tune button click event
        /// </summary>
        private void FwdFineTuneClick(object sender, MouseEventArgs e)
        {
            WriteLog("");
            try
            {
                // Single steps: the next DAB station, or one FM tuning step up.
                if (_dabRadio.Band == RadioBand.DAB)
                {
                    WriteLog("Forward Fine tune DAB");
                    _dabRadio.DABStationUp();
                }
                else
                {
                    WriteLog("Forward Fine tune FM");
                    _dabRadio.FMTuneUp();
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.ToString());
            }
        }

        /// <summary>
        /// Back fine tune button click event
        /// </summary>
        private void BackFineTuneClick(object sender, MouseEventArgs e)
        {
            WriteLog("");
            try
            {
                // The previous DAB station, or one FM tuning step down.
                if (_dabRadio.Band == RadioBand.DAB)
                {
                    WriteLog("Back Fine tune DAB");
                    _dabRadio.DABStationDown();
                }
                else
                {
                    WriteLog("Back Fine tune FM");
                    _dabRadio.FMTuneDown();
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.ToString());
            }
        }

        /// <summary>
        ///  Add favourite radio station - add current staion to list
        /// </summary>
        private void AddfavBtnClick(object sender, MouseEventArgs e)
        {
            
            try
            {
                string textResult;
                string text;
                object s;
                // The keyboard opens with the working station's name, which the last tune or RDS
                // event filled in. Anything but OK leaves the list unchanged.
                if (CF_systemDisplayDialog(CF_Dialogs.KEYBOARDENTER, pluginLang.ReadField(LanguageAppSection+"ENTERTEXT"), _favStation.StationName, null, out text, out textResult, out s, null) != DialogResult.OK) return;
                _favStation.StationName = text;
                // A station that is not valid adds nothing, but the list is still repainted below.
                if (_favStation.IsValid)
                {
                    var item = new CFListViewItem(_favStation.StationName, "MainPanel");
                    // The row and the station are appended together, keeping row i matched to
                    // _favStationsList[i].
                    _favLst.Items.Add(item);
                    //copy to list then remove non-persistent data
                    var favToAdd = _favStation.Clone();
                    favToAdd.Genre = "";
                    favToAdd.Multiplex = "";
                    favToAdd.RdsText = "";
                    
                    _favStationsList.Add(favToAdd);
                    // The whole list is written to disk on each add.
                    SaveFavourites(_favStationsList);
                    UpdateListCount();
                }
                _favLst.Invalidate(false);
            }
            catch
            {
                // Any exception while adding shows the host's add-favourite error dialog.
                CF_systemDisplayDialog(CF_Dialogs.OK, LanguageReader.GetText("APPLANG/MUSIC/ADDFAVERROR"));
            }
        }

        /// <summary>
        /// Pagedown button event 
        /// </summary>
        private void PagedownClick(object sender, MouseEventArgs e)
        {
            try
            {
                // Releasing the button stops the paging that PagedownDown started.
                _favLst.stopPaging();
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        ///  Pagedown button EVENT 
        /// </summary>
        private void PagedownDown(object sender, MouseEventArgs e)
        {
            try
            {
                _favLst.startPaging(CFListView.PagingDirection.DOWN);
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Pageup button event
        /// </summary>
        private void PageupClick(object sender, MouseEventArgs e)
        {
            try
            {
                // Releasing the button stops the paging that PageupDown started.
                _favLst.stopPaging();
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        ///  Pageup button EVENT
        /// </summary>
        private void PageupDown(object sender, MouseEventArgs e)
        {
            try
            {
                _favLst.startPaging(CFListView.PagingDirection.UP);
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Process key down events from the Skin
        /// </summary>        
        private static void DabRadioKeyDown(object sender, KeyEventArgs e)
        {
            // Marks every key as handled; the arrow branches are empty, so no key does anything
            // here.
            e.Handled = true;

            // Process the event if it's the left or right arrow
            if (e.KeyCode == Keys.Left)
            {
                
            }
            else if (e.KeyCode == Keys.Right)
            {
                
            }
        }

        private void FavLstSingleClick(object sender, EventArgs e)
        {
            try
            {
                // Row i is taken to match _favStationsList[i], as LoadSettings and AddfavBtnClick
                // keep them. An index of -1 means no selection and tunes nothing.
                var i = _favLst.SelectedIndex;
                WriteLog("FavLstSingleClick()- Index="+i);
                if (i != -1)
                {                    
                    Station s;
                    // A fresh Station carries only the band and the data needed to tune it: the
                    // raw DAB tuning bytes or the FM frequency.
                    s = new Station { Band = _favStationsList[i].Band };
                    if (_favStationsList[i].Band == RadioBand.DAB)
                    {
                        s.RawDabTuningInfo = _favStationsList[i].RawDabTuningInfo;
                    }
                    else
                    {
                        s.FmFrequency = _favStationsList[i].FmFrequency;
                    }
                    _dabRadio.RadioTune(s);
                    // Read back from the radio after tuning.
                    _currentStation = _dabRadio.CurrentStation;
                }
                // The long-press count is only logged; a tap and a hold both tune the same way.
                if (_taphold < 3)
                {

                    WriteLog("FavLstSingleClick()- Taphold < 3");
                }
                else
                {
                    WriteLog("FavLstSingleClick()- Taphold > 3");
                }

            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
            // This sits outside the try, so the timer stops and the count resets even when tuning
            // throws, and the next press counts from zero.
            _tapholdtimer.Enabled = false;
            _taphold = 0;
        }

        /// <summary>
        ///  Fav list item mouse down event
        /// </summary>
        private void FavLstMouseDown(object sender, MouseEventArgs e)
        {
            try
            {
                WriteLog("_favLst_MouseDown");
                // Starts counting ticks toward a long press. The count is reset in
                // FavLstSingleClick, not here.
                _tapholdtimer.Enabled = true;

            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        ///  Fav list item select change event
        /// </summary>
        private void FavLstSelectedIndexChanged(object sender, EventArgs e)
        {
            // Keeps the position label in step with the selection.
            UpdateListCount();
        }

        private void ListCountClick(object sender, MouseEventArgs e)
        {
            
        }

        private void ListCountDown(object sender, MouseEventArgs e)
        {
            
        }

        #endregion

        #region GUI Label Update Methods

        /// <summary>
        /// Update listview count
        /// </summary>
        private delegate void UpdateListCountDelegate();
        
        private void UpdateListCount()
        {
            try
            {
                // Re-posted to the UI thread when called from another thread.
                if (InvokeRequired)
                {
                    BeginInvoke(new UpdateListCountDelegate(UpdateListCount));
                    return;
                }
                // Shows the 1-based position over the total: index 2 of 5 rows reads "3/5", no
                // selection reads "0/5", and an empty list reads "0/0".
                if (_favLst.Items.Count > 0)
                {
                    CF_updateText("LISTCOUNT", (_favLst.SelectedIndex + 1) + "/" + _favLst.Items.Count);
                }
                else
                {
                    CF_updateText("LISTCOUNT", "0/0");
                }
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        ///  Update listview header
        /// </summary>
        private delegate void UpdateListHeaderDelegate(string text);
        
        private void UpdateListHeader(string text)
        {
            try
            {
                // Marshals to the UI thread like the other label helpers before writing
                // LISTHEADER.
                if (InvokeRequired)
                {
                    BeginInvoke(new UpdateListHeaderDelegate(UpdateListHeader), text);
                    return;
                }

                WriteLog("updateListHeader(): " + text);
                CF_updateText("LISTHEADER", text);
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Update first row of display with custom text field
        /// </summary>
        /// <param name="text">NEW text to be displaed in the station text corner on the LCD.</param>
        private delegate void UpdateStationTextDelegate(string text);
        private delegate void UpdateStationTextImmediateDelegate(string text);

        /// <summary>
        /// One-shot: disables itself on its first tick, three seconds after
        /// UpdateStationTextImmediate started it, and lets ordinary station text through again.
        /// </summary>
        private void ClearStationTextflagTimerTick(object sender, EventArgs e)
        {
            // ****** Reset flag - we can now allow this to be changed ******
            _clearStationTextflagTimer.Enabled = false;
            _isStationTextUpdateInhibited = false;

        }

        private void UpdateStationText(string text)
        {
            try
            {
                // While the flag is set, the text is dropped, not queued, so a radio text that
                // arrives during the three-second hold is lost until the next update. The flag is
                // checked before marshalling and again when the re-posted call runs.
                if (_isStationTextUpdateInhibited) return;
                
                if (InvokeRequired)
                {
                    BeginInvoke(new UpdateStationTextDelegate(UpdateStationText), text);
                    return;
                }

                WriteLog("updateStationText(): " + text);
                
                CF_updateText("STATIONTEXT", text);
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Writes even while the hold is active and starts the hold itself, so a preview prompt
        /// stays on screen for three seconds against ordinary updates.
        /// </summary>
        private void UpdateStationTextImmediate(string text)
        {
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(new UpdateStationTextImmediateDelegate(UpdateStationTextImmediate), text);
                    return;
                }

                // ****** Set flag so next UpdateStationText cannot change this ******
                _isStationTextUpdateInhibited = true;
                _clearStationTextflagTimer.Start();

                WriteLog("updateStationText(): " + text);
                
                CF_updateText("STATIONTEXT", text);
            }
            catch (Exception ex)
            {
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        #endregion

        #region DAB Radio Event Handlers

        /// <summary>
        /// Returns true when the radio is already on or the port opened, and false when no port is
        /// configured or Open throws. Switching on and tuning continue in RadioInitializedEvent and
        /// RadioPowerEvent.
        /// </summary>
        private bool DabRadioPowerUp()
        {
            WriteLog("StartDabRadio");
            int result;
            WriteLog("DabRadioPowerUp(): Checking _dabRadio.Power: " + _dabRadio.Power);
            if(_dabRadio.Power == RadioState.RadioOn)
            {
                WriteLog("StartDabRadio- Radio is already on, nothing to do here.");
                return true;
            }
            
            if (_dabRadioComPort == -1)
            {
                WriteLog("StartDabRadio():  Invalid ComPort Parameter (-1)");
                return false;
            }
            
            //Initialise the Antenna Audio DAB Software API - Need to pass Radio Comm Port here.
            try
            {
                // The port name is built from the number, so COMPORT 3 opens "COM3".
                result = _dabRadio.Open("COM" + _dabRadioComPort);
                WriteLog("DAB Radio sent Open on com port " + _dabRadioComPort);
                Application.DoEvents();
            }
            catch (System.UnauthorizedAccessException ex)
            {
                // Access denied on the port gets its own message on the station label.
                UpdateStationText("Error: Radio Cannot Be Initialised. Is it plugged in?");
                CFTools.writeError(ex.Message, ex.StackTrace);
                return false;
            }
            catch (Exception ex)
            {
                WriteLog("StartDabRadio EXCEPTION: " + ex);
                UpdateStationText("Error: Radio Cannot Be Initialised. Exception");
                CFTools.writeError(ex.Message, ex.StackTrace);
                return false;
            }
            
            return true;
        }

        private delegate void DabPowerDownDelegate();
        
        private void DabRadioPowerDown()
        {
            // Off the UI thread, the power-down is only posted and this call returns at once, so a
            // caller's next step can run before the radio is off.
            if (InvokeRequired)
            {
                BeginInvoke(new DabPowerDownDelegate(DabRadioPowerDown));
                return;
            }

            try
            {
                WriteLog("DabPowerDown() - Shutting down radio.");
                if (_dabRadio.Power == RadioState.RadioOn)
                {
                    // After RadioOff the UI thread sleeps two seconds. When the radio's power
                    // event reports off, it clears _isDabPlaying and closes the port.
                    _dabRadio.RadioOff();
                    UpdateStationText("Radio OFF");
                    Application.DoEvents();
                    Thread.Sleep(2000);                    
                }
                else
                {
                    WriteLog("DabPowerDown- Radio is already off, nothing to do here.");
                }
            }
            catch (System.UnauthorizedAccessException ex)
            {
                WriteLog("DabPowerDown() UnauthorizedAccessException EXCEPTION: " + ex);
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
            catch (Exception ex)
            {
                WriteLog("DabPowerDown() EXCEPTION: " + ex);
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }

        private void SaveDabCurrentAudio()
        {
            // Saves the playing flag to the config and the radio's current station to
            // Persistence.xml, which LoadFavourites reads back on start. config.xml is loaded
            // first, so if it cannot be read both saves are skipped.
            try
            {
                WriteLog("SaveDabCurrentAudio():  _isDabPlaying:"+_isDabPlaying);
                // XmlResolver is null, so DTDs and external entities in config.xml are not
                // fetched.
                var doc = new XmlDocument { XmlResolver = null };
                doc.Load(Configfile);

                pluginConfig.WriteField(ConfigSection + "ISDABPLAYING", (_isDabPlaying ? "True" : "False"));
                pluginConfig.Save();
                WriteLog("SaveDabCurrentAudio() - Saving persistent data.");
                //persistent data
                _currentStation = _dabRadio.CurrentStation.Clone();
                var ser = new System.Xml.Serialization.XmlSerializer(typeof(Station));
                System.IO.Stream writer = new System.IO.FileStream(CFTools.AppDataPath + "\\Plugins\\DAB\\Persistence.xml", System.IO.FileMode.Create);
                ser.Serialize(writer, _currentStation);
                writer.Close();
            }
            catch (Exception ex)
            {
                WriteLog("SaveDabCurrentAudio() EXCEPTION: " + ex);
                CFTools.writeError(ex.Message, ex.StackTrace);
            }
        }
    
        private static void SetIcon()
        {
            try
            {
            }
            catch (Exception e)
            {
                CFTools.writeError(e.Message, e.StackTrace);
            }
        }

        /// <summary>
        ///  Set title (needs to be passed from DAB Radio hardware on PowerUp)
        /// </summary>
        private void SetMainTitleToMfr()
        {
            try
            {
                // hack to ensure language loaded when called from a different thread
                if (pluginLang != null)
                {
                    pluginLang.ReadField(LanguageAppSection + "DISPLAYNAME");
                }
            }
            catch (Exception e)
            {
                CFTools.writeError("SetMainTitleToMfr:" + e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// e stands for event args from the Venice DAB API
        /// </summary>
        private void _DabRadio_RadioTextEvent(object sender, RadioTextEventArgs e)
        {
            // _stationText also feeds the host's track text through CF_pluginCMLData.
            _stationText = e.Text;
            UpdateStationText(_stationText);

            WriteLog("_DabRadio_RadioTextEvent " + e.Text);
        }

        private void _DabRadio_RadioStatusEvent(object sender, RadioStatusEventArgs e)
        {
            // The band is copied to the working station for both bands. FM then returns early,
            // leaving FM mono to the stereo button.
            _favStation.Band = e.Band;
            //only update gui if not in band FM
            if (e.Band == RadioBand.FM) return;
            // In DAB the mono flag follows the broadcast audio mode: any mode other than Stereo
            // counts as mono.
            if (e.AudioMode == AudioMode.Stereo)
            {
                _isDeviceMono = false;
            }
            else
            {
                _isDeviceMono = true;
            }
            UpdateDabStereoGUI();           
        }

        /// <summary>
        /// Handle FM Tuning events (outside of scans etc...)
        /// </summary>
        private void _DabRadio_FmTuneEvent(object sender, FmTuneEventArgs e)
        {
            WriteLog("_DabRadio_FmTuneEvent- " + e.Frequency);
            // Clearing drops DAB data left from an earlier station. The frequency is used as the
            // name until an RDS name event replaces it.
            _favStation.Clear();
            _favStation.Band = RadioBand.FM;
            _favStation.FmFrequency = e.Frequency;
            _favStation.StationName = e.Frequency;
            _stationFreq = e.Frequency;
            UpdateStationText("Tuned to: " + e.Frequency + "MHz");
            

        }

        /// <summary>
        /// Get's the Station name from the RDS signal
        /// </summary>
        private void _DabRadio_FmStationNameEvent(object sender, StationNameEventArgs e)
        {
            _stationName = e.Name;
            _stationFreq = e.Frequency;
            WriteLog(e.Name);
            // The favourite name joins the RDS name and frequency: name "ABC" at "97.3" becomes
            // "ABC 97.3".
            _favStation.StationName = e.Name + " " + e.Frequency;

        }

        private void _DabRadio_FmScanEvent(object sender, FMScanEventArgs e)
        {
            // Scan progress only updates the label and frequency; it leaves _favStation alone.
            WriteLog(e.Scanning.ToString());
            _stationFreq = e.Frequency;
            UpdateStationText("Scanning: " + e.Frequency+"MHz");
        }

        private void _DabRadio_DisplayFaultEvent(object sender, DisplayFaultEventArgs e)
        {
            WriteLog(e.DebugMessage);
        }

        /// <summary>
        /// Detect when a DAB radio tune to a new station
        /// </summary>
        private void _DabRadio_DabTuneEvent(object sender, DabTuneEventArgs e)
        {
            // The name is shown before the working station is rebuilt, so the label updates even
            // if the copy below throws.
            UpdateStationText(e.StationName);

            _favStation.Clear();
            _favStation.Band = RadioBand.DAB;
            // Copies into the working station's existing array; Array.Copy throws
            // ArgumentException when that array is shorter than the event's.
            Array.Copy(e.RawDabTuningInfo, _favStation.RawDabTuningInfo, e.RawDabTuningInfo.Length);            
            _favStation.StationName = e.StationName;
            _favStation.FmFrequency = "";
            _stationFreq = e.Frequency;
        }

        /// <summary>
        /// Detect when radio is in DAB Preview mode
        /// </summary>
        private void _DabRadio_DabStationPreviewEvent(object sender, DabStationEventArgs e)
        {
            string stationName = e.DABNewStation.StationName;

            // The prompt goes through the immediate path, which holds it for three seconds against
            // radio text and other ordinary updates.
            UpdateStationTextImmediate("Press Select: " + stationName);

            WriteLog("DABStationEvent :" + stationName);
        }

        /// <summary>
        /// Detect when a DAB scan event is occuring
        /// </summary>
        private void _DabRadio_DabScanEvent(object sender, DabScanEventArgs e)
        {
            // Blanks the frequency and radio text and sets the name, so the host's text items
            // report scanning while it runs.
            _stationFreq = "";
            _stationText = "";
            _stationName = "DAB Scanning...";            
            // Singular wording below two: a count of 1 shows "1 ch found - 40% complete", while 3
            // shows "3 chs found".
            if (e.Count < 2)
            {
                UpdateStationText(e.Count + " ch found - " + e.Percent + "% complete");
            }
            else
            {
                UpdateStationText(e.Count + " chs found - " + e.Percent + "% complete");
            }
            WriteLog("DabScanEvent: " + e.Count + " Percent Complete " + e.Percent + "%"); 
        }

        /// <summary>
        /// Detect when the Radio has scanned DAB Stations
        /// </summary>
        private void _DabRadio_DabStationsScannedEvent(object sender, DabStationsScannedEventArgs e)
        {
            // The count shown comes from the event's list, while the log walks the radio's own
            // StationList.
            UpdateStationText("DabStationsScannedEvent: Scan found "+e.StationList.Count+" channels");
            
            foreach (var station in _dabRadio.StationList)
            {
                WriteLog("   Station- "+station.StationName);
            }
        }

        private void _DabRadio_RadioInitializedEvent(object sender, EventArgs e)
        {
            WriteLog("_DabRadio_RadioInitializedEvent");
            // Runs after a successful open. Clearing first run enables live rerouting in setup.
            // The radio is switched on in the band of the saved station, and RadioPowerEvent tunes
            // the station itself later.
            _isFirstrun = false;
            _dabRadio.RadioOn(_currentStation.Band);
        }

        /// <summary>
        ///  Handle RADIO power on / off event
        /// </summary>
        private void _DabRadio_RadioPowerEvent(object sender, RadioPowerEventArgs e)
        {
            // Each stage of the on path has its own try, so a label or audio failure still lets
            // the saved station be tuned.
            var r = "";
            if (e.Power == RadioState.RadioOn)
                r = "Radio ON";
            else
                r = "Radio OFF";
            WriteLog("_DabRadio_RadioPowerEvent: " + r);
                        
            if (e.Power == RadioState.RadioOn)
            {
                WriteLog("_DabRadio_RadioPowerEvent- Radio ON");
                try
                {
                    UpdateStationText("Switching Radio ON");
                }
                catch (Exception ex)
                {
                    WriteLog("_DabRadio_RadioPowerEvent01- Exception in: " + ex.Source + " Message: " + ex.Message);
                }
                try
                {
                    WriteLog("   _DabRadio_RadioPowerEvent- Updating stereo button");
                    UpdateDabStereoGUI();
                    WriteLog("   _DabRadio_RadioPowerEvent- Updating FM/DAB button");
                    UpdateDabFmGUI();
                    WriteLog("   _DabRadio_RadioPowerEvent- Umuting mixer");
                    // Direct mode stops any buffering and unmutes the playback line. Buffered mode
                    // reports the mode, unmutes the record line, starts recording from it and
                    // turns buffering on.
                    if (!_isBufferDabRadio)
                    {
                        CF_clearRecordBuffer(false);
                        CF_setMixerMute(_dabRadioLineDev, _dabRadioLine, false, true);
                        CF_updateBufferStatus(CF_params.pluginName, _isBufferDabRadio);
                    }
                    else //_isBufferDabRadio
                    {
                        CF_updateBufferStatus(CF_params.pluginName, _isBufferDabRadio);
                        CF_setMixerMute(_dabRadioLineDev, _dabRadioLine, false, true);
                        CF_initRecord(_dabRadioLineDev, _dabRadioLine);
                        CF_clearRecordBuffer(true);
                    }

                }
                catch (Exception ex)
                {
                    WriteLog("_DabRadio_RadioPowerEvent02- Exception in: " + ex.Source + " Message: " + ex.Message);
                    CFTools.writeError(ex.Message, ex.StackTrace);
                }

                try
                {
                    WriteLog("   _DabRadio_RadioPowerEvent- Tuning station");

                    // Playing is set before tuning, so SaveDabCurrentAudio records True from here
                    // on.
                    _isDabPlaying = true;
                    if (_currentStation != null && _dabRadio!=null)
                    {
                        _dabRadio.RadioTune(_currentStation);
                    }
                }
                catch (Exception ex)
                {
                    WriteLog("_DabRadio_RadioPowerEvent03- Exception in: " + ex.Source + " Message: " + ex.Message+" Stack: "+ex.StackTrace);
                }
            }
            else
            {
                try
                {
                    WriteLog("_DabRadio_RadioPowerEvent- Radio OFF");
                    // Off path: the flag is cleared first so that a later save records False, then
                    // the port is closed.
                    _isDabPlaying = false;
                    if (_dabRadio != null)
                    {
                        WriteLog("_DabRadio_RadioPowerEvent- Closing down radio.");
                        _dabRadio.Close();
                    }
                    UpdateStationText("Radio Powered OFF");
                }
                catch (Exception ex)
                {
                    WriteLog("_DabRadio_RadioPowerEvent- Exception in: " + ex.Source + " Message: " + ex.Message);
                }
            }
        }

        /// <summary>
        ///  Handler for radio band change event
        /// </summary>
        private void _DabRadio_RadioBandEvent(object sender, RadioBandEventArgs e)
        {
            //Need to save to retune on radio restart 
            _favStation.Band = e.Band;
            // The band is stored on the working station first. Both branches refresh the same
            // labels; only the log line differs.
            if (e.Band == RadioBand.FM)
            {
                WriteLog("_DabRadio_RadioBandEvent- FM");
                UpdateDabFmGUI();
            }
            else
            {
                WriteLog("_DabRadio_RadioBandEvent- DAB");
                UpdateDabFmGUI();
            }
        }

        private void _DabRadio_RadioNotFoundEvent(object sender, EventArgs e)
        {
            // Only the host text fields change; the station label is left as it was.
            WriteLog(" Radio Not Found");
            _stationFreq = "";
            _stationText = "";
            _stationName = "RADIO NOT FOUND";
        }



        #endregion

        // constants
        public static string Logfile = CFTools.AppDataPath + "\\Plugins\\DAB\\DABRadio.log";
        /// <summary>
        /// The config and log paths are built once from the app data folder, which also holds
        /// favourites.xml and Persistence.xml.
        /// </summary>
        public static string Configfile = CFTools.AppDataPath + "\\Plugins\\DAB\\config.xml";
        
        /// <summary>
        /// Prefixes for field paths: ConfigSection + "COMPORT" reads /APPCONFIG/COMPORT.
        /// </summary>
        private const string ConfigSection = "/APPCONFIG/";
        private const string LanguageAppSection = "/APPLANG/DABRADIO/";
        
        private const string PluginName = "DAB";
        private const string PluginPath = "\\plugins\\DAB\\";
        private const string ConfigurationFileName = "config.xml";
        private const string LogFileName = "DABRadio.log";
        private const bool UseInvokeMethods = true;
        
        // Default to TRUE for using buffering for DAB Tuner - so we can turn it off in the future as things are not working
        private static bool _isBufferDabRadio = true;
        /// <summary>
        /// Static like the mode, playing and line fields, so every DAB instance in the process
        /// shares one value. -1 means no port is configured.
        /// </summary>
        private static int _dabRadioComPort = -1;
        
        // stored internally between package in this plugin 
        private static bool _isFirstrun = true;
        /// <summary>
        /// Set on resume and suspend. CF_pluginResume reads these flags to tell a system resume
        /// from an ordinary one, and CF_pluginPause skips muting while suspending.
        /// </summary>
        private bool _isCFResuming = false;
        private bool _isCFSuspending = false;
        private bool _isPlayWhenResume = false;          

        //this is the status of the RADIO device NOT CF
        private static bool _isDabPlaying = false;

        private static int _infoDisplay = 0;
        private static bool _isDeviceMono = false;

        /// <summary>
        /// True for three seconds after a preview prompt; UpdateStationText drops text while it is
        /// set.
        /// </summary>
        private bool _isStationTextUpdateInhibited = false;

        /// <summary>
        /// The latest name, frequency and radio text from tuner events; the name and text feed
        /// CF_pluginCMLData.
        /// </summary>
        private string _stationName = "";
        private string _stationFreq = "";
        private string _stationText = "";

        #region Globals

        /// <summary>
        /// Created in DABSetupRadio and read by almost every handler and lifecycle method.
        /// </summary>
        private IDabRadio _dabRadio;

        private System.Windows.Forms.Timer _clearStationTextflagTimer;

        /// <summary>
        /// In buffered mode the record line from LINEIN, in direct mode the playback line from
        /// PBLINEIN. An empty device name means none is configured.
        /// </summary>
        private static string _dabRadioLine;
        private static string _dabRadioLineDev;

        private CFListView _favLst;
        
        /// <summary>
        /// The single working station: tune, name, band and status events overwrite it, and the add
        /// button clones it into the favourites.
        /// </summary>
        private readonly Station _favStation;
        /// <summary>
        /// Index-matched with the rows of _favLst.
        /// </summary>
        private List<Station> _favStationsList;
        /// <summary>
        /// The station to retune on power-on; its band is used when the radio is switched on.
        /// </summary>
        private Station _currentStation;

        #endregion

        #region Globals
        /// <summary>
        /// Tick count of the long-press timer; 3 marks a long press.
        /// </summary>
        private int _taphold;
        private System.Windows.Forms.Timer _tapholdtimer;
        #endregion
    }
}
