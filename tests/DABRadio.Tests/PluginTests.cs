using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using centrafuse.Plugins;
using centrafuse.Plugins.CFControls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DABRadio.Tests
{
    public class PluginTests
    {
        private static void WriteFavourites(string folder, params string[] names)
        {
            var stations = names.Select((name, i) => new Station { Band = RadioBand.FM, StationName = name, FmFrequency = (90 + i) + ".00" }).ToList();
            using (var file = File.Create(Path.Combine(folder, "favourites.xml")))
                new XmlSerializer(typeof(List<Station>)).Serialize(file, stations);
        }

        private static string[] Listed(DAB plugin)
        {
            return ((CFListView)plugin.Skin("FAVOURITES")).Items.Cast<CFListViewItem>().Select(i => i.Text).ToArray();
        }

        [Fact]
        public void StartListsTheFavouritesAndAFirstRunWritesConfigAndLastStation()
        {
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
            var plugin = Host.Start(folder => File.WriteAllText(Path.Combine(folder, "favourites.xml"), "<ArrayOfStation><Sta"));

            Assert.Empty(Listed(plugin));
            Assert.Equal("Stations", plugin.Skin("LISTHEADER").Text);
        }

        [Fact]
        public void SettingsSaveTheChosenPortAndRecordLine()
        {
            var plugin = Host.Start();
            CFSetup.RecordDevices = new[] { new MixerDeviceInput { MixerDevice = 2, MixerInput = 5, Name = "Line In" } };

            HostDialog.Queue(DialogResult.OK, null, CFSetupButton.Four, CFSetupButton.Two);
            HostDialog.Queue(DialogResult.OK, "3");
            HostDialog.Queue(DialogResult.OK, "2|5");
            Assert.Equal(DialogResult.OK, plugin.CF_pluginShowSetup());
            Assert.Equal("3", Host.Config("COMPORT"));
            Assert.Equal("COM3", CFSetup.LastShown.ButtonValue[CFSetupButton.Four]);
            Assert.Equal("2|5", Host.Config("LINEIN"));
            Assert.Equal("Line In", CFSetup.LastShown.ButtonValue[CFSetupButton.Two]);
            Assert.Equal("5", plugin.CF_params.recordLine);

            HostDialog.Queue(DialogResult.OK, null, CFSetupButton.Four);
            HostDialog.Queue(DialogResult.OK, "-1");
            plugin.CF_pluginShowSetup();
            Assert.Equal("None", CFSetup.LastShown.ButtonValue[CFSetupButton.Four]);
        }

        [Fact]
        public void SettingsBufferToggleIsAppliedOnOkAndAnUnreadableValueMeansNoBuffer()
        {
            var plugin = Host.Start();
            Assert.True(plugin.BufferStatus);

            HostDialog.Queue(DialogResult.OK, null, CFSetupButton.Five);
            plugin.CF_pluginShowSetup();
            Assert.Equal("False", Host.Config("BUFFERDABRADIO"));
            Assert.False(plugin.BufferStatus);

            HostDialog.Queue(DialogResult.OK, null, CFSetupButton.Five);
            plugin.CF_pluginShowSetup();
            Assert.True(plugin.BufferStatus);

            plugin.pluginConfig.WriteField("/APPCONFIG/BUFFERDABRADIO", "maybe");
            HostDialog.Queue(DialogResult.OK, null);
            plugin.CF_pluginShowSetup();
            Assert.False(plugin.BufferStatus);
        }

        [Fact]
        public void SettingsDisplayNameLandsInTheLanguageFile()
        {
            var plugin = Host.Start();

            HostDialog.Queue(DialogResult.OK, null, CFSetupButton.One);
            HostDialog.Queue(DialogResult.OK, "Car Radio");
            plugin.CF_pluginShowSetup();

            Assert.Equal("Car Radio", new LanguageReader(Host.Language).ReadField("/APPLANG/DABRADIO/DISPLAYNAME"));
            Assert.Equal("Car Radio", plugin.CF_params.displayName);
        }

        [Fact]
        public void BandScanAndStereoButtonsShowTheirTextAndSaveMono()
        {
            var plugin = Host.Start();

            plugin.Skin("Scan").Press();
            Assert.Equal("Scan", plugin.Skin("LBLTEXT").Text);

            plugin.Skin("DabFM").Press();
            Assert.Equal("FM", plugin.Skin("LBLTEXT").Text);
            Assert.Equal("FM", plugin.Skin("DabFM").Text);

            plugin.Skin("STEREO").Press();
            Assert.Equal("True", Host.Config("ISMONO"));
            Assert.Equal("Mono", plugin.Skin("STEREO").Text);
            plugin.Skin("STEREO").Press();
            Assert.Equal("False", Host.Config("ISMONO"));
            Assert.Equal("Stereo", plugin.Skin("STEREO").Text);
        }

        [Fact]
        public void TuneOnFmWithAnEmptyEntryIsCaughtAndLogged()
        {
            var plugin = Host.Start();

            HostDialog.Queue(DialogResult.OK, "");
            plugin.Skin("Tune").Press();

            Assert.Equal("Tune", plugin.Skin("LBLTEXT").Text);
            Assert.Contains("FormatException", File.ReadAllText(Path.Combine(Host.Data, "errors.log")));
        }

        [Fact]
        public void AddWithNoTunedStationAddsNothing()
        {
            var plugin = Host.Start();

            HostDialog.Queue(DialogResult.OK, "My Station");
            plugin.Skin("ADD").Press();

            Assert.Empty(Listed(plugin));
            Assert.DoesNotContain("My Station", File.ReadAllText(Path.Combine(Host.Folder, "favourites.xml")));
        }

        [Fact]
        public void FavouritesPageAndCountAndALongPressSilencesTheNextClick()
        {
            var plugin = Host.Start(folder => WriteFavourites(folder, "Radio One", "Jazz FM"));

            plugin.Skin("PAGEDOWN").Press();
            Assert.Equal("2/2", plugin.Skin("LISTCOUNT").Text);
            plugin.Skin("PAGEUP").Press();
            Assert.Equal("1/2", plugin.Skin("LISTCOUNT").Text);

            Host.Raise(plugin.Skin("FAVOURITES"), "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            Assert.True(Host.Until(() => plugin.LastCommand == CF_Actions.DISABLENEXTCLICKSOUND, 5));
        }

        [Fact]
        public void APortWithNoRadioEndsInRadioNotFound()
        {
            var plugin = Host.Start(folder => Host.WriteConfig(folder, "<COMPORT>7</COMPORT>"));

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
        public void CloseInDirectModeLeavesThePlaybackLineUnmuted()
        {
            var plugin = Host.Start(folder => Host.WriteConfig(folder, "<BUFFERDABRADIO>False</BUFFERDABRADIO><ISDABPLAYING>True</ISDABPLAYING><PBLINEIN>1|4</PBLINEIN><COMPORT>-1</COMPORT>"));

            plugin.CF_pluginPause();
            Assert.Equal(new[] { "1|4" }, plugin.MutedLines);
            plugin.CF_pluginClose();
            Assert.Empty(plugin.MutedLines);
        }

        [Fact]
        public void TheEventLogIsWrittenOnlyWhileLogEventsIsTrue()
        {
            var log = Path.Combine(Host.Folder, "DABRadio.log");
            var plugin = Host.Start(folder => Host.WriteConfig(folder, "<LOGEVENTS>True</LOGEVENTS><COMPORT>-1</COMPORT>"));
            Assert.Contains("LoadSettings", File.ReadAllText(log));

            HostDialog.Queue(DialogResult.OK, null, CFSetupButton.Six);
            plugin.CF_pluginShowSetup();
            var length = new FileInfo(log).Length;
            plugin.Skin("Scan").Press();
            Assert.Equal(length, new FileInfo(log).Length);
        }

        [Fact]
        public void ConvertMinutesGivesMinutesOrHoursAndMinusOneOutOfRange()
        {
            Assert.Equal("02:05", DAB.ConvertMinutes(125));
            Assert.Equal("01:02:05", DAB.ConvertMinutes(3725));
            Assert.Equal("-1", DAB.ConvertMinutes(double.NaN));
        }
    }
}
