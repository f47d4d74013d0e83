using System;
using System.Collections.Concurrent;
using System.Threading;
using DABRadio;
using DABRadio.Venice5;
using Venice5Module;

namespace DABRadio.Driver.Tests
{
  /// <summary>
  /// Venice5Slave on the module stand-in's port, joined as the plug-in joins it: every event
  /// recorded, and the radio switched on in the given band once it is initialised.
  /// </summary>
  public sealed class Rig : IDisposable
  {
    public readonly Module Module = new Module();
    public readonly Venice5Slave Radio = new Venice5Slave();
    public readonly BlockingCollection<object> Events = new BlockingCollection<object>();

    public Rig(RadioBand? band)
    {
      // When a band is given, the radio is switched on as soon as the driver reports itself
      // initialised. Rig(null) leaves it off.
      Radio.RadioInitializedEvent += (s, e) =>
      {
        // The initialised and not-found events are recorded as the plain strings that tests wait
        // for.
        Events.Add("initialized");
        if (band.HasValue) Radio.RadioOn(band.Value);
      };
      Radio.RadioNotFoundEvent += (s, e) => Events.Add("not found");
      Radio.RadioPowerEvent += (s, e) => Events.Add(e);
      Radio.RadioBandEvent += (s, e) => Events.Add(e);
      Radio.RadioStatusEvent += (s, e) => Events.Add(e);
      Radio.RadioTextEvent += (s, e) => Events.Add(e);
      Radio.FmTuneEvent += (s, e) => Events.Add(e);
      Radio.FmScanEvent += (s, e) => Events.Add(e);
      Radio.FmStationNameEvent += (s, e) => Events.Add(e);
      Radio.DabScanEvent += (s, e) => Events.Add(e);
      Radio.DabStationsScannedEvent += (s, e) => Events.Add(e);
      Radio.DabStationPreviewEvent += (s, e) => Events.Add(e);
      Radio.DabTuneEvent += (s, e) => Events.Add(e);
    }

    public Rig Open()
    {
      Radio.Open(Module.PortName);
      return this;
    }

    /// <summary>The next event of type T that matches, skipping the others; fails after 8 s.</summary>
    public T Next<T>(Func<T, bool> match = null)
    {
      // A single deadline covers the whole wait, however many unmatched events are taken and
      // dropped along the way.
      var deadline = DateTime.UtcNow.AddSeconds(8);
      object item;
      // Math.Max keeps the timeout at zero or above. A negative value would be either -1, which
      // TryTake takes as wait forever, or out of range.
      while (Events.TryTake(out item, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
        if (item is T found && (match == null || match(found))) return found;
      throw new TimeoutException("No " + typeof(T).Name);
    }

    public void Dispose()
    {
      // The driver closes first, so its power-off, as the first test checks, still reaches a
      // module that exists.
      Radio.Close();
      Module.Dispose();
    }

    public static FmStation Radio1 = new FmStation { Khz = 97300, Name = "RADIO 1", Text = "Morning show", Stereo = true, Strength = 768 };
    public static FmStation Classic = new FmStation { Khz = 100100, Name = "CLASSIC", Text = "Symphony No. 5", Stereo = true, Strength = 1200 };
  }
}
