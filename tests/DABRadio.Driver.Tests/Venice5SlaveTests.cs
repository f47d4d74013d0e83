using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DABRadio.Venice5;
using Venice5Module;
using Xunit;

namespace DABRadio.Driver.Tests
{
  public class Venice5SlaveTests
  {
    [Fact]
    public void OpensPowersOnInItsBandAndClosesPoweringOff()
    {
      using (var rig = new Rig(RadioBand.FM).Open())
      {
        rig.Next<string>(e => e == "initialized");
        // Switching on in FM yields a power event, then a band event, then a first tune report of
        // 87.50.
        Assert.Equal(RadioState.RadioOn, rig.Next<RadioPowerEventArgs>().Power);
        Assert.Equal(RadioBand.FM, rig.Next<RadioBandEventArgs>().Band);
        Assert.Equal("87.50", rig.Next<FmTuneEventArgs>().Frequency);

        rig.Radio.RadioOff();
        rig.Next<RadioPowerEventArgs>(e => e.Power == RadioState.RadioOff);
        Assert.False(rig.Module.PoweredOn);

        rig.Radio.RadioOn();
        rig.Next<RadioPowerEventArgs>(e => e.Power == RadioState.RadioOn);
        Assert.True(rig.Module.PoweredOn);
        // Close alone powers the module off. The using block then closes the driver a second time.
        rig.Radio.Close();
        Assert.False(rig.Module.PoweredOn);
      }
    }

    [Fact]
    public void FmTunesStepsScansAndSwitchesMono()
    {
      using (var rig = new Rig(RadioBand.FM))
      {
        // The stations are added before Open, so the module already holds them when the first tune
        // and scan run.
        rig.Module.FmStations.Add(Rig.Radio1);
        rig.Module.FmStations.Add(Rig.Classic);
        rig.Open().Next<FmTuneEventArgs>(e => e.Frequency == "87.50");

        Assert.True(rig.Radio.FMTuneFreq(97300));
        rig.Next<FmTuneEventArgs>(e => e.Frequency == "97.30");
        // The station name and text arrive after the tune report. Asking for them first would drop
        // the tune event.
        Assert.Equal("RADIO 1", rig.Next<StationNameEventArgs>().Name);
        Assert.Equal("Morning show", rig.Next<RadioTextEventArgs>().Text);

        // FMTuneFreq returns false for both 86000 and 109000 kHz, one below and one above the
        // range it accepts.
        Assert.False(rig.Radio.FMTuneFreq(86000));
        Assert.False(rig.Radio.FMTuneFreq(109000));

        // Each step is 100 kHz: 97.30 up to 97.40, then back down to 97.30, which the module's own
        // FmKhz confirms.
        rig.Radio.FMTuneUp();
        rig.Next<FmTuneEventArgs>(e => e.Frequency == "97.40");
        rig.Radio.FMTuneDown();
        rig.Next<FmTuneEventArgs>(e => e.Frequency == "97.30");
        Assert.Equal(97300, rig.Module.FmKhz);

        // Scanning up from 97.30 reports a scan start, then stops on Classic at 100.10, the next
        // stored station.
        rig.Radio.FMScanUp();
        Assert.True(rig.Next<FMScanEventArgs>().Scanning);
        rig.Next<FmTuneEventArgs>(e => e.Frequency == "100.10");
        Assert.Equal("CLASSIC", rig.Next<StationNameEventArgs>().Name);

        rig.Radio.FMMono();
        rig.Next<RadioStatusEventArgs>(e => e.AudioMode == AudioMode.Mono);
        // FMAuto brings back stereo because Classic is set as a stereo station.
        rig.Radio.FMAuto();
        rig.Next<RadioStatusEventArgs>(e => e.AudioMode == AudioMode.Stereo);
      }
    }

    private static Module WithEnsembles(Module module)
    {
      var national = new DabEnsemble { Name = "National", Frequency = "12B 225.648" };
      // The tuning bytes start at 1, 2 and 3, so the three services have distinct 30-byte tuning
      // records. Bitrate codes 0x04 and 0x06 come back below as 64Kbps and 96Kbps.
      national.Services.Add(new DabService { Name = "Radio Two", ShortName = "Two", Genre = "Pop", Dls = "Now: the news", BitrateCode = 0x08, Tuning = Enumerable.Range(1, 30).Select(i => (byte)i).ToArray() });
      national.Services.Add(new DabService { Name = "Radio Four", ShortName = "Four", Genre = "Speech", Dls = "Today", BitrateCode = 0x06, Mono = true, Tuning = Enumerable.Range(2, 30).Select(i => (byte)i).ToArray() });
      var local = new DabEnsemble { Name = "Local", Frequency = "11C 220.352" };
      local.Services.Add(new DabService { Name = "Capital", ShortName = "Cap", Genre = "Pop", Dls = "Hits all day", BitrateCode = 0x04, Tuning = Enumerable.Range(3, 30).Select(i => (byte)i).ToArray() });
      module.Ensembles.Add(national);
      module.Ensembles.Add(local);
      return module;
    }

    [Fact]
    public void DabOnWithNoServicesScansCollectsThemAndPreviews()
    {
      using (var rig = new Rig(RadioBand.DAB))
      {
        WithEnsembles(rig.Module);
        rig.Open();

        var progress = rig.Next<DabScanEventArgs>();
        // The first progress report lies strictly between 0 and 100 and names the first ensemble,
        // National.
        Assert.InRange(progress.Percent, 1, 99);
        Assert.Equal(2, progress.Count);
        Assert.Equal("National", progress.Multiplex);
        Assert.Equal(100, rig.Next<DabScanEventArgs>().Percent);
        var found = rig.Next<DabStationsScannedEventArgs>().StationList.Select(s => s.StationName);
        // The scanned list keeps ensemble order: National's two services, then Local's one.
        Assert.Equal(new[] { "Radio Two", "Radio Four", "Capital" }, found);

        rig.Radio.DABStationFirst();
        Assert.Equal("Radio Two", rig.Next<DabStationEventArgs>().DABNewStation.StationName);
        rig.Radio.DABStationLast();
        Assert.Equal("Capital", rig.Next<DabStationEventArgs>().DABNewStation.StationName);
        // Moving past either end wraps: up from Capital, the last station, gives Radio Two, and
        // down from Radio Two gives Capital again.
        rig.Radio.DABStationUp();
        Assert.Equal("Radio Two", rig.Next<DabStationEventArgs>().DABNewStation.StationName);
        rig.Radio.DABStationDown();
        var preview = rig.Next<DabStationEventArgs>().DABNewStation;
        Assert.Equal("Capital", preview.StationName);
        Assert.Equal("Local", preview.Multiplex);
      }
    }

    [Fact]
    public void DabTunesThePreviewAGivenStationFromFmAndReportsNoService()
    {
      using (var rig = new Rig(RadioBand.DAB))
      {
        // This test waits for the band switch to DAB, not for scan events, before moving the
        // preview.
        WithEnsembles(rig.Module).HoldServices();
        rig.Open().Next<RadioBandEventArgs>(e => e.Band == RadioBand.DAB);

        rig.Radio.DABStationLast();
        rig.Next<DabStationEventArgs>();
        // DABTuneStation tunes the previewed station, which DABStationLast set to Capital.
        rig.Radio.DABTuneStation();
        var tuned = rig.Next<DabTuneEventArgs>();
        Assert.Equal(TuningStatus.Tuned, tuned.Tuning);
        Assert.Equal("Capital", tuned.StationName);
        Assert.Equal("Hits all day", rig.Next<RadioTextEventArgs>().Text);
        // Status events with an empty bitrate are skipped until one carries Capital's 0x04 code,
        // shown as 64Kbps.
        Assert.Equal("64Kbps", rig.Next<RadioStatusEventArgs>(e => e.bitrate != "").bitrate);

        // The module's date and time, as the driver's debug output gives it.
        var lines = new Lines();
        // The listener catches the driver's Trace output. The finally block removes it and turns
        // debugging off, so later tests see neither.
        Trace.Listeners.Add(lines);
        try
        {
          rig.Radio.IsDebugging = true;
          rig.Radio.DABInfo(1);
          var date = DateTime.Parse(lines.Next("Venice5-DirectDebug->DateTime="));
          // The module's time must lie no later than the local clock and at most two minutes
          // before it.
          Assert.InRange(DateTime.Now - date, TimeSpan.Zero, TimeSpan.FromMinutes(2));
        }
        finally
        {
          rig.Radio.IsDebugging = false;
          Trace.Listeners.Remove(lines);
        }

        rig.Radio.RadioFM();
        rig.Next<RadioBandEventArgs>(e => e.Band == RadioBand.FM);
        // The DAB station is given only by Radio Four's raw tuning bytes, taken from the first
        // ensemble's second service.
        var radioFour = new Station { Band = RadioBand.DAB, RawDabTuningInfo = rig.Module.Ensembles[0].Services[1].Tuning };
        rig.Radio.RadioTune(radioFour);
        // Tuning a DAB station while on FM first raises a band switch to DAB, then the tune event.
        rig.Next<RadioBandEventArgs>(e => e.Band == RadioBand.DAB);
        Assert.Equal("Radio Four", rig.Next<DabTuneEventArgs>().StationName);
        Assert.Equal("Today", rig.Next<RadioTextEventArgs>().Text);
        // Matching on both bitrate and signal skips the earlier status events. Radio Four's Mono
        // flag shows as AudioMode.Mono.
        var status = rig.Next<RadioStatusEventArgs>(e => e.bitrate == "96Kbps" && e.Signal == 5);
        Assert.Equal(AudioMode.Mono, status.AudioMode);

        rig.Radio.DABTuneDirectStation(new Station { Band = RadioBand.DAB, RawDabTuningInfo = new byte[] { 9, 9, 9 } });
        Assert.Equal(TuningStatus.NoService, rig.Next<DabTuneEventArgs>().Tuning);
      }
    }

    [Fact]
    public void NoModuleAnsweringRaisesRadioNotFound()
    {
      var notFound = new ManualResetEventSlim();
      var radio = new Venice5Slave();
      radio.RadioNotFoundEvent += (s, e) => notFound.Set();
      // Open returns -1 for a port that cannot be opened, and RadioNotFound still follows, so the
      // test waits up to 8 s for it.
      Assert.Equal(-1, radio.Open("/dev/no-such-radio"));
      Assert.True(notFound.Wait(TimeSpan.FromSeconds(8)));
    }

    [Theory]
    [InlineData(5)]
    [InlineData(7)]
    public void CloseReturnsWhileAPartialFrameWaits(int venice)
    {
      using (var pty = new Pty())
      {
        IDabRadio radio = venice == 5 ? (IDabRadio)new Venice5Slave() : new DABRadio.Venice7Slave.Venice7Slave();
        radio.Open(pty.PortName);
        // Ten zero bytes leave the driver holding an incomplete frame. The 300 ms pause gives it
        // time to read them before Close.
        pty.Write(new byte[10]);
        Thread.Sleep(300);
        // Close runs on a worker thread, so a hang fails the assertion after 8 s instead of
        // stalling the whole run.
        Assert.True(Task.Run(() => radio.Close()).Wait(TimeSpan.FromSeconds(8)));
      }
    }

    [Fact]
    public void AReplyWithABadCrcIsNotTakenAndResetsTheModule()
    {
      // A null band keeps the radio off after initialisation, so the only power command is the one
      // sent below.
      using (var rig = new Rig(null).Open())
      {
        rig.Next<string>(e => e == "initialized");
        rig.Module.CorruptNextReply = true;
        rig.Radio.RadioOn(RadioBand.FM);
        Thread.Sleep(1000);
        Assert.Equal(RadioState.RadioOff, rig.Radio.Power);
        // Enumerating a BlockingCollection takes nothing out, so this checks every event still
        // queued.
        Assert.DoesNotContain(rig.Events, e => e is RadioPowerEventArgs);
        // The reset waits for a new ATR; a pty carries no DTR, so the stand-in sends none.
        rig.Next<string>(e => e == "not found");
      }
    }

    [Fact]
    public void ATimeoutResendsThenDropsThenClearsTheQueue()
    {
      using (var rig = new Rig(RadioBand.FM))
      {
        rig.Open().Next<FmTuneEventArgs>(e => e.Frequency == "87.50");
        rig.Radio.PollInhibit = true;
        Thread.Sleep(300);

        // The step down is lost twice, sent and resent, then dropped for the step up.
        rig.Module.Unanswered = 2;
        rig.Radio.FMTuneDown();
        rig.Radio.FMTuneUp();
        rig.Next<FmTuneEventArgs>(e => e.Frequency == "87.60");
        // 87600 kHz is 87500 plus one step up, so the dropped step down never took effect.
        Assert.Equal(87600, rig.Module.FmKhz);

        // A third loss in a row empties the queue, so a new command goes out at once.
        rig.Module.Unanswered = 3;
        rig.Radio.FMTuneUp();
        rig.Radio.FMTuneUp();
        // The 3.5 s wait lets the timeouts run their course. FmKhz staying at 87600 shows that
        // neither step up was applied.
        Thread.Sleep(3500);
        Assert.Equal(87600, rig.Module.FmKhz);
        rig.Radio.FMTuneDown();
        // 87.50 is one step below 87.60, so only this step down reached the module after the two
        // lost steps up.
        rig.Next<FmTuneEventArgs>(e => e.Frequency == "87.50");
      }
    }

    /// <summary>The driver's debug lines, as a listener of the process's trace output gets them.</summary>
    private sealed class Lines : TraceListener
    {
      private readonly BlockingCollection<string> _taken = new BlockingCollection<string>();

      /// <summary>
      /// Only WriteLine is collected. Text sent through Write is ignored.
      /// </summary>
      public override void Write(string message) { }

      public override void WriteLine(string message) { _taken.Add(message); }

      /// <summary>What follows the prefix in the next line that starts with it; fails after 8 s.</summary>
      public string Next(string prefix)
      {
        string line;
        // Each take waits up to 8 s, so the limit starts again with every line that does not
        // match.
        while (_taken.TryTake(out line, 8000))
          if (line.StartsWith(prefix)) return line.Substring(prefix.Length);
        throw new TimeoutException(prefix);
      }
    }

    [Fact]
    public void VersionIsTheDriverAssemblysVersion()
    {
      // The driver's Version() must give the same string as its assembly's version number.
      Assert.Equal(typeof(Venice5Slave).Assembly.GetName().Version.ToString(), new Venice5Slave().Version());
    }
  }
}
