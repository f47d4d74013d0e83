/*
 * Runs the DAB plug-in inside the Host harness. The tests check what its skin shows, what it
 * writes to the config, favourites, persistence and log files, which audio lines it mutes or
 * records, and which commands it queues for its driver. Radio replies are fed straight into the
 * driver with Reply, and each queued command is read back with Asked as system, command and data.
 * Dialog answers are queued with HostDialog before the action that shows the dialog. Parallel runs
 * are off because tests share Host's data folder, the language file, the dialog queue and the
 * thread culture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using centrafuse.Plugins;
using centrafuse.Plugins.CFControls;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DABRadio.Tests
{
    public class PluginTests
    {
        private static void WriteFavourites(string folder, params string[] names)
        {
            // Frequencies count up from 90.00, one MHz per name, so Radio One is 90.00 and Jazz FM
            // is 91.00.
            var stations = names.Select((name, i) => new Station { Band = RadioBand.FM, StationName = name, FmFrequency = (90 + i) + ".00" }).ToList();
            using (var file = File.Create(Path.Combine(folder, "favourites.xml")))
                new XmlSerializer(typeof(List<Station>)).Serialize(file, stations);
        }

        private static string[] Listed(DAB plugin)
        {
            // The names shown are read from the items of the FAVOURITES list view.
            return ((CFListView)plugin.Skin("FAVOURITES")).Items.Cast<CFListViewItem>().Select(i => i.Text).ToArray();
        }

        // The module's power reply for FM at 87.50 MHz, and its kHz as the driver sends them.
        private static readonly byte[] FmOn = { 0x00, 0x01, 0x55, 0xCC, 0, 0 };
        /// <summary>
        /// 97300 kHz as four big-endian bytes, 0x00017C14. FmOn's 0x000155CC is likewise 87500, or
        /// 87.50 MHz.
        /// </summary>
        private static readonly byte[] Mhz97Point3 = { 0x00, 0x01, 0x7C, 0x14 };

        /// <summary>The module's ATR, as after the port is opened, then its reply to power on.</summary>
        private static void PowerOn(DAB plugin, params byte[] data)
        {
            // Reply pads each message with zeros to at least 30 bytes, so PowerOn(plugin, 3) sends
            // a power reply of 3 followed by zeros, which the tests below see as DAB.
            plugin.Reply(0x8A, 0);
            plugin.Reply(0x80, 0x02, data);
        }

        private static byte[] RadioText(string text)
        {
            // Two zero bytes, then the text's length, then the text itself.
            return new byte[] { 0, 0, (byte)text.Length }.Concat(Host.Text(text, text.Length)).ToArray();
        }

        /// <summary>A DAB service's record: name [0..15], ensemble [29..44], tuning bytes [99..128].</summary>
        private static byte[] Service(string name, string multiplex, byte[] tuning)
        {
            // Both names are padded with spaces to 16 bytes, and every other byte stays zero.
            var record = new byte[132];
            Host.Text(name, 16).CopyTo(record, 0);
            Host.Text(multiplex, 16).CopyTo(record, 29);
            tuning.CopyTo(record, 99);
            return record;
        }

        [Fact]
        public void StartListsTheFavouritesAndAFirstRunWritesConfigAndLastStation()
        {
            // This is a first run: favourites.xml is prepared but config.xml is not, so the
            // plug-in writes defaults such as COMPORT -1 and the Clean skin, plus Persistence.xml.
            var plugin = Host.Start(folder => WriteFavourites(folder, "Radio One", "Jazz FM"));

            Assert.Equal(new[] { "Radio One", "Jazz FM" }, Listed(plugin));
            Assert.Equal("Stations", plugin.Skin("LISTHEADER").Text);
            Assert.Equal("-1", Host.Config("COMPORT"));
            Assert.Equal("Clean", Host.Config("SKIN"));
            Assert.True(File.Exists(Path.Combine(Host.Folder, "Persistence.xml")));
        }

        [Fact]
        public void StartWithACorruptFavouritesFileListsNothing()
        {
            // The favourites file breaks off in the middle of an element. Loading it lists
            // nothing, but the header still shows.
            var plugin = Host.Start(folder => File.WriteAllText(Path.Combine(folder, "favourites.xml"), "<ArrayOfStation><Sta"));

            Assert.Empty(Listed(plugin));
            Assert.Equal("Stations", plugin.Skin("LISTHEADER").Text);
        }

        [Fact]
        public void SettingsSaveTheChosenPortAndRecordLine()
        {
            var plugin = Host.Start();

            // The first queued answer is for the setup dialog, which presses Four, then Two. The
            // next two answer those buttons' own dialogs in that order.
            HostDialog.Queue(DialogResult.OK, null, CFSetupButton.Four, CFSetupButton.Two);
            HostDialog.Queue(DialogResult.OK, "3");
            HostDialog.Queue(DialogResult.OK, "0|1");
            Assert.Equal(DialogResult.OK, plugin.CF_pluginShowSetup());
            Assert.Equal("3", Host.Config("COMPORT"));
            Assert.Equal("COM3", CFSetup.LastShown.ButtonValue[CFSetupButton.Four]);
            Assert.Equal("0|1", Host.Config("LINEIN"));
            Assert.Equal("Line In", CFSetup.LastShown.ButtonValue[CFSetupButton.Two]);
            // The record line parameter is the part of 0|1 after the bar.
            Assert.Equal("1", plugin.CF_params.recordLine);

            HostDialog.Queue(DialogResult.OK, null, CFSetupButton.Four);
            HostDialog.Queue(DialogResult.OK, "-1");
            plugin.CF_pluginShowSetup();
            // Port -1 shows as None, where port 3 showed as COM3.
            Assert.Equal("None", CFSetup.LastShown.ButtonValue[CFSetupButton.Four]);
        }

        [Fact]
        public void SettingsPortChangeRestartsARunningRadioOnTheNewPort()
        {
            var plugin = Host.Start();
            PowerOn(plugin, FmOn);

            // The radio answers the power off while the plug-in waits for it.
            var off = System.Threading.Tasks.Task.Run(() =>
            {
                // The answer comes from another thread because CF_pluginShowSetup blocks until it
                // arrives. The 500 ms delay lets the power-off go out first.
                System.Threading.Thread.Sleep(500);
                plugin.Reply(0x80, 0x02);
            });
            HostDialog.Queue(DialogResult.OK, null, CFSetupButton.Four);
            HostDialog.Queue(DialogResult.OK, "7");
            plugin.CF_pluginShowSetup();
            off.Wait();

            Assert.Equal("7", Host.Config("COMPORT"));
            // COM7 has no radio, so the restart ends in RADIO NOT FOUND. Until pumps the message
            // loop while waiting.
            Assert.True(Host.Until(() => plugin.CF_pluginCMLData(CF_CMLTextItems.ALL) == "RADIO NOT FOUND", 10));
        }

        [Fact]
        public void SettingsBufferToggleIsAppliedOnOkAndAnUnreadableValueMeansNoBuffer()
        {
            var plugin = Host.Start();
            // After a first run with no stored setting, the buffer is on.
            Assert.True(plugin.BufferStatus);

            HostDialog.Queue(DialogResult.OK, null, CFSetupButton.Five);
            plugin.CF_pluginShowSetup();
            Assert.Equal("False", Host.Config("BUFFERDABRADIO"));
            Assert.False(plugin.BufferStatus);

            HostDialog.Queue(DialogResult.OK, null, CFSetupButton.Five);
            plugin.CF_pluginShowSetup();
            Assert.True(plugin.BufferStatus);

            // A stored value that cannot be read counts as no buffer at the next OK.
            plugin.pluginConfig.WriteField("/APPCONFIG/BUFFERDABRADIO", "maybe");
            HostDialog.Queue(DialogResult.OK, null);
            plugin.CF_pluginShowSetup();
            Assert.False(plugin.BufferStatus);
        }

        [Fact]
        public void SettingsDisplayNameLandsInTheLanguageFileAndTheReloadListsTheFavouritesOnce()
        {
            var plugin = Host.Start(folder => WriteFavourites(folder, "Radio One"));

            HostDialog.Queue(DialogResult.OK, null, CFSetupButton.One);
            HostDialog.Queue(DialogResult.OK, "Car Radio");
            plugin.CF_pluginShowSetup();

            // Host.Start rewrites the language file from its saved text, so this display name does
            // not carry into later tests.
            Assert.Equal("Car Radio", new LanguageReader(Host.Language).ReadField("/APPLANG/DABRADIO/DISPLAYNAME"));
            Assert.Equal("Car Radio", plugin.CF_params.displayName);
            // The favourites are reloaded after the change, and Radio One appears once, not twice.
            Assert.Equal(new[] { "Radio One" }, Listed(plugin));
        }

        [Fact]
        public void SettingsSwitchTheBufferAndLineOfAPlayingRadioLive()
        {
            // Buffered mode records LINEIN 2|5, while direct mode plays PBLINEIN 1|4.
            var plugin = Host.Start(folder => Host.WriteConfig(folder, "<BUFFERDABRADIO>True</BUFFERDABRADIO><LINEIN>2|5</LINEIN><PBLINEIN>1|4</PBLINEIN><COMPORT>-1</COMPORT>"));
            PowerOn(plugin, FmOn);
            Assert.True(plugin.RecordBufferRunning);

            // Buffered to direct: recording stops and the playback line plays.
            HostDialog.Queue(DialogResult.OK, null, CFSetupButton.Five);
            plugin.CF_pluginShowSetup();
            Assert.False(plugin.RecordBufferRunning);
            // Direct mode leaves nothing muted, so the playback line is heard.
            Assert.Empty(plugin.MutedLines);

            // Direct to buffered: the playback line is muted and the record line recorded.
            HostDialog.Queue(DialogResult.OK, null, CFSetupButton.Five);
            plugin.CF_pluginShowSetup();
            Assert.Equal(new[] { "1|4" }, plugin.MutedLines);
            Assert.Equal("2|5", plugin.RecordLine);
            Assert.True(plugin.RecordBufferRunning);

            HostDialog.Queue(DialogResult.OK, null, CFSetupButton.Two);
            HostDialog.Queue(DialogResult.OK, "0|1");
            plugin.CF_pluginShowSetup();
            // A new line chosen while buffered takes effect at once.
            Assert.Equal("0|1", plugin.RecordLine);
        }

        [Fact]
        public void FmButtonsShowTheirTextAndAskTheRadio()
        {
            var plugin = Host.Start();
            PowerOn(plugin, FmOn);
            Assert.Equal("FM", plugin.Skin("LBLTEXT").Text);
            Assert.Equal("Tune", plugin.Skin("Tune").Text);

            // On a system whose locale writes a comma for the decimal point too.
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // de-DE writes a comma for the decimal point, and the entry 97*3 must still come out
            // as 97300 kHz. The culture is restored in finally, so other tests keep their own.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            HostDialog.Queue(DialogResult.OK, "97*3");
            try { plugin.Skin("Tune").Press(); }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
            // Tuning FM queues system 0x0C, command 0x03 and the kHz bytes, and the record buffer
            // is running afterwards.
            Assert.Equal(new byte[] { 0x0C, 0x03 }.Concat(Mhz97Point3), plugin.Asked());
            Assert.True(plugin.RecordBufferRunning);

            plugin.Skin("Scan").Press();
            Assert.Equal("Scan", plugin.Skin("LBLTEXT").Text);
            Assert.Equal(new byte[] { 0x0C, 0x01 }, plugin.Asked());
            plugin.Skin("BackTune").Press();
            Assert.Equal(new byte[] { 0x0C, 0x02 }, plugin.Asked());
            plugin.Skin("BackFineTune").Press();
            // Fine tuning carries one data byte, 0x02: command 0x06 tunes down and 0x05 tunes up.
            Assert.Equal(new byte[] { 0x0C, 0x06, 0x02 }, plugin.Asked());
            plugin.Skin("ForwardFineTune").Press();
            Assert.Equal(new byte[] { 0x0C, 0x05, 0x02 }, plugin.Asked());

            plugin.Skin("STEREO").Press();
            Assert.Equal(new byte[] { 0x0C, 0x08 }, plugin.Asked());
            // The mono choice is saved to config at once, and the button shows the mode now in
            // force.
            Assert.Equal("True", Host.Config("ISMONO"));
            Assert.Equal("Mono", plugin.Skin("STEREO").Text);
            plugin.Skin("STEREO").Press();
            Assert.Equal(new byte[] { 0x0C, 0x09 }, plugin.Asked());
            Assert.Equal("False", Host.Config("ISMONO"));
            Assert.Equal("Stereo", plugin.Skin("STEREO").Text);

            plugin.Skin("DabFM").Press();
            // From FM, the band button sends system 0x02, command 0x81.
            Assert.Equal(new byte[] { 0x02, 0x81 }, plugin.Asked());
        }

        [Fact]
        public void DabButtonsShowTheirTextAndAskTheRadio()
        {
            var plugin = Host.Start();
            // A power reply whose first data byte is 3 puts the plug-in in DAB, where the Tune
            // button reads Select.
            PowerOn(plugin, 3);
            Assert.Equal("DAB", plugin.Skin("LBLTEXT").Text);
            Assert.Equal("Select", plugin.Skin("Tune").Text);

            plugin.Skin("BackTune").Press();
            Assert.Equal(new byte[] { 0x04, 0x04 }, plugin.Asked());
            plugin.Skin("ForwardTune").Press();
            Assert.Equal(new byte[] { 0x04, 0x03 }, plugin.Asked());
            plugin.Skin("BackFineTune").Press();
            Assert.Equal(new byte[] { 0x04, 0x01, 0x00 }, plugin.Asked());
            plugin.Skin("ForwardFineTune").Press();
            Assert.Equal(new byte[] { 0x04, 0x02, 0x00 }, plugin.Asked());

            var tuning = Enumerable.Range(3, 30).Select(i => (byte)i).ToArray();
            // A service record from the radio sets the preview. Select then sends system 0x05,
            // command 0x02 and the record's 30 tuning bytes, compared over the command's first 32
            // bytes.
            plugin.Reply(0x80, 0x04, Service("Capital", "Local", tuning));
            plugin.Skin("Tune").Press();
            Assert.Equal(new byte[] { 0x05, 0x02 }.Concat(tuning), plugin.Asked().Take(32));

            plugin.Skin("Scan").Press();
            Assert.Equal(new byte[] { 0x02, 0x80 }, plugin.Asked());
            plugin.Skin("DabFM").Press();
            // From DAB, the band button sends 0x02, 0xA1 with data 0x01, not the 0x81 used from
            // FM.
            Assert.Equal(new byte[] { 0x02, 0xA1, 0x01 }, plugin.Asked());
        }

        [Fact]
        public void StationTextShowsTheRadioAndHoldsAPreviewPromptForItsTime()
        {
            var plugin = Host.Start();
            PowerOn(plugin, 3);
            Assert.Equal("Switching Radio ON", plugin.Skin("STATIONTEXT").Text);

            var update = new byte[25];
            update[2] = 0x32;
            update[3] = 0x8D;
            update[7] = 2;
            Host.Text("National", 16).CopyTo(update, 9);
            // Byte 7 carries the 2 shown as "2 chs found", and the ensemble name sits from byte 9.
            plugin.Reply(0x81, 0x03, update);
            Assert.Equal("2 chs found - 49% complete", plugin.Skin("STATIONTEXT").Text);

            plugin.Reply(0x80, 0x04, Service("Capital", "Local", new byte[] { 3 }));
            Assert.Equal("Press Select: Capital", plugin.Skin("STATIONTEXT").Text);
            plugin.Reply(0x82, 0, RadioText("Hits all day"));
            // Radio text that arrives while the prompt is held is not shown.
            Assert.Equal("Press Select: Capital", plugin.Skin("STATIONTEXT").Text);
            // Pumping the message loop for four seconds lets the prompt's hold run out, so the
            // next radio text replaces it.
            Host.Until(() => false, 4);
            plugin.Reply(0x82, 0, RadioText("News at six"));
            Assert.Equal("News at six", plugin.Skin("STATIONTEXT").Text);
        }

        [Fact]
        public void TheTunedStationIsPlayingAndAddGoesToTheFavourites()
        {
            var plugin = Host.Start(folder => Host.WriteConfig(folder, "<BUFFERDABRADIO>True</BUFFERDABRADIO><LINEIN>2|5</LINEIN><COMPORT>-1</COMPORT>"));
            PowerOn(plugin, FmOn);
            // The frequency from the power reply, 87.50, is the first station text.
            Assert.Equal("Tuned to: 87.50MHz", plugin.Skin("STATIONTEXT").Text);
            Assert.Equal("2|5", plugin.RecordLine);
            Assert.True(plugin.RecordBufferRunning);

            // A kind 0x96 reply on system 0x0C carries a zero byte, then an 8-byte station name,
            // which becomes the CML ALL text. The radio text becomes the track.
            plugin.Reply(0x96, 0x0C, new byte[] { 0 }.Concat(Host.Text("RADIO 1", 8)).ToArray());
            plugin.Reply(0x82, 0, RadioText("Morning show"));
            Assert.Equal("Morning show", plugin.Skin("STATIONTEXT").Text);
            Assert.Equal("RADIO 1", plugin.CF_pluginCMLData(CF_CMLTextItems.ALL));
            Assert.Equal("Morning show", plugin.CF_pluginCMLData(CF_CMLTextItems.track));

            HostDialog.Queue(DialogResult.OK, "Radio 1");
            plugin.Skin("ADD").Press();
            Assert.Equal(new[] { "Radio 1" }, Listed(plugin));
            Assert.Equal("0/1", plugin.Skin("LISTCOUNT").Text);
            List<Station> saved;
            using (var file = File.OpenRead(Path.Combine(Host.Folder, "favourites.xml")))
                saved = (List<Station>)new XmlSerializer(typeof(List<Station>)).Deserialize(file);
            Assert.Equal("Radio 1", saved.Single().StationName);
            // The favourite keeps the tuned 87.50 and the name typed in the dialog, not the
            // broadcast name RADIO 1.
            Assert.Equal("87.50", saved.Single().FmFrequency);
        }

        [Fact]
        public void CloseSavesThePlayingStationAndTheNextStartRetunesIt()
        {
            var plugin = Host.Start();
            PowerOn(plugin, FmOn);
            HostDialog.Queue(DialogResult.OK, "97*3");
            plugin.Skin("Tune").Press();

            plugin.CF_pluginClose();
            // Closing queues a power-off, system 0x02 command 0x01, and records in config that the
            // radio was playing.
            Assert.Equal(new byte[] { 0x02, 0x01 }, plugin.Asked());
            Assert.Equal("Radio OFF", plugin.Skin("STATIONTEXT").Text);
            Assert.Equal("True", Host.Config("ISDABPLAYING"));
            var persisted = File.ReadAllText(Path.Combine(Host.Folder, "Persistence.xml"));
            Assert.Contains("<FmFrequency>97.30</FmFrequency>", persisted);

            // A second start, given the saved Persistence.xml, tunes back to 97.30 as soon as the
            // radio powers on.
            var next = Host.Start(folder => File.WriteAllText(Path.Combine(folder, "Persistence.xml"), persisted));
            PowerOn(next, FmOn);
            Assert.Equal(new byte[] { 0x0C, 0x03 }.Concat(Mhz97Point3), next.Asked());
        }

        [Fact]
        public void SuspendPowersDownAndResumeRestartsTheAudioOnPowerUp()
        {
            var plugin = Host.Start(folder => Host.WriteConfig(folder, "<BUFFERDABRADIO>True</BUFFERDABRADIO><LINEIN>2|5</LINEIN><COMPORT>-1</COMPORT>"));
            PowerOn(plugin, FmOn);
            // The plug-in is paused before the suspend, so the resume below has to restart the
            // audio.
            plugin.CF_pluginPause();

            plugin.PowerMode(PowerModes.Suspend);
            Assert.Equal(new byte[] { 0x02, 0x01 }, plugin.Asked());
            // This is the radio's answer to the power-off.
            plugin.Reply(0x80, 0x02);

            plugin.PowerMode(PowerModes.Resume);
            plugin.CF_pluginResume();
            // Between the resume and the radio's power-on reply, the record line stays muted.
            Assert.Equal(new[] { "2|5" }, plugin.MutedLines);
            plugin.Reply(0x80, 0x02, FmOn);
            // The power-on reply unmutes the line and restarts recording.
            Assert.Empty(plugin.MutedLines);
            Assert.True(plugin.RecordBufferRunning);
        }

        [Fact]
        public void TuneOnFmWithAnEmptyEntryIsCaughtAndLogged()
        {
            var plugin = Host.Start();

            HostDialog.Queue(DialogResult.OK, "");
            plugin.Skin("Tune").Press();

            Assert.Equal("Tune", plugin.Skin("LBLTEXT").Text);
            // The empty entry raises a FormatException, which is caught and written to errors.log
            // in the host's data folder instead of escaping the click.
            Assert.Contains("FormatException", File.ReadAllText(Path.Combine(Host.Data, "errors.log")));
        }

        [Fact]
        public void AddWithNoTunedStationAddsNothing()
        {
            var plugin = Host.Start();

            HostDialog.Queue(DialogResult.OK, "My Station");
            plugin.Skin("ADD").Press();

            Assert.Empty(Listed(plugin));
            // The favourites file is still written, but without the typed name.
            Assert.DoesNotContain("My Station", File.ReadAllText(Path.Combine(Host.Folder, "favourites.xml")));
        }

        [Fact]
        public void FavouritesPageCountAClickTunesAndALongPressSilencesTheNextClick()
        {
            var plugin = Host.Start(folder => WriteFavourites(folder, "Radio One", "Jazz FM"));
            PowerOn(plugin, FmOn);

            plugin.Skin("PAGEDOWN").Press();
            Assert.Equal("2/2", plugin.Skin("LISTCOUNT").Text);
            Host.Raise(plugin.Skin("FAVOURITES"), "OnClick", EventArgs.Empty);
            // The click tunes the second favourite, Jazz FM, at 91000 kHz, which is 0x00016378.
            Assert.Equal(new byte[] { 0x0C, 0x03, 0x00, 0x01, 0x63, 0x78 }, plugin.Asked());
            plugin.Skin("PAGEUP").Press();
            Assert.Equal("1/2", plugin.Skin("LISTCOUNT").Text);

            // A mouse down with no click after it counts as a long press. Within five seconds, the
            // plug-in asks the host to silence the next click sound.
            Host.Raise(plugin.Skin("FAVOURITES"), "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            Assert.True(Host.Until(() => plugin.LastCommand == CF_Actions.DISABLENEXTCLICKSOUND, 5));
        }

        [Fact]
        public void APortWithNoRadioEndsInRadioNotFound()
        {
            var plugin = Host.Start(folder => Host.WriteConfig(folder, "<COMPORT>7</COMPORT>"));

            // The application-loaded event starts the radio on the configured port.
            plugin.CF_events.RaiseApplicationLoaded();

            Assert.True(Host.Until(() => plugin.CF_pluginCMLData(CF_CMLTextItems.ALL) == "RADIO NOT FOUND", 10));
        }

        [Fact]
        public void PauseMutesAndResumeUnmutesTheConfiguredLine()
        {
            var plugin = Host.Start(folder => Host.WriteConfig(folder, "<BUFFERDABRADIO>True</BUFFERDABRADIO><ISDABPLAYING>True</ISDABPLAYING><LINEIN>2|5</LINEIN><COMPORT>-1</COMPORT>"));

            plugin.CF_pluginPause();
            Assert.Equal(new[] { "2|5" }, plugin.MutedLines);
            plugin.CF_pluginResume();
            Assert.Empty(plugin.MutedLines);
        }

        [Fact]
        public void CloseInDirectModeMutesThePlaybackLine()
        {
            var plugin = Host.Start(folder => Host.WriteConfig(folder, "<BUFFERDABRADIO>False</BUFFERDABRADIO><ISDABPLAYING>True</ISDABPLAYING><PBLINEIN>1|4</PBLINEIN><COMPORT>-1</COMPORT>"));

            Assert.Empty(plugin.MutedLines);
            plugin.CF_pluginClose();
            Assert.Equal(new[] { "1|4" }, plugin.MutedLines);
        }

        [Fact]
        public void TheEventLogIsWrittenOnlyWhileLogEventsIsTrue()
        {
            var log = Path.Combine(Host.Folder, "DABRadio.log");
            var plugin = Host.Start(folder => Host.WriteConfig(folder, "<LOGEVENTS>True</LOGEVENTS><COMPORT>-1</COMPORT>"));
            // With LOGEVENTS on, loading the settings is logged.
            Assert.Contains("LoadSettings", File.ReadAllText(log));

            HostDialog.Queue(DialogResult.OK, null, CFSetupButton.Six);
            plugin.CF_pluginShowSetup();
            var length = new FileInfo(log).Length;
            plugin.Skin("Scan").Press();
            // Button Six turns logging off, and the log's length stays the same across a Scan
            // press.
            Assert.Equal(length, new FileInfo(log).Length);
        }

        [Fact]
        public void ConvertMinutesGivesMinutesOrHoursAndMinusOneOutOfRange()
        {
            Assert.Equal("02:05", DAB.ConvertMinutes(125));
            // The input is taken as seconds here: 125 is 2·60 + 5, and 3725 is 3600 + 2·60 + 5,
            // which adds an hours field.
            Assert.Equal("01:02:05", DAB.ConvertMinutes(3725));
            // NaN gives "-1".
            Assert.Equal("-1", DAB.ConvertMinutes(double.NaN));
        }
    }
}
