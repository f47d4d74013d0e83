/*
 * Declares the internal contract for a DAB and FM radio driver: open it on a named serial port,
 * switch power and band, browse and tune DAB services, and tune or scan FM frequencies. Apart from
 * Open and FMTuneFreq, every command returns void. Power, band, tuning, scan, text and
 * station-name changes are exposed as events. State is read through properties for power, band,
 * scanning, the current station and the station list.
 */
using System;
using System.Collections.Generic;
using System.Security;

namespace DABRadio
{
    internal interface IDabRadio
    {
        event EventHandler<RadioStatusEventArgs> RadioStatusEvent;
        event EventHandler RadioInitializedEvent;
        event EventHandler RadioNotFoundEvent;
        event EventHandler<RadioPowerEventArgs> RadioPowerEvent;
        event EventHandler<RadioTextEventArgs> RadioTextEvent;
        event EventHandler<RadioBandEventArgs> RadioBandEvent;
        event EventHandler<DabStationEventArgs> DabStationPreviewEvent;
        event EventHandler<DabTuneEventArgs> DabTuneEvent;
        event EventHandler<DabScanEventArgs> DabScanEvent;
        event EventHandler<DabStationsScannedEventArgs> DabStationsScannedEvent;
        event EventHandler<FmTuneEventArgs> FmTuneEvent;
        event EventHandler<FMScanEventArgs> FmScanEvent;
        event EventHandler<StationNameEventArgs> FmStationNameEvent;
        event EventHandler<DisplayFaultEventArgs> DisplayFaultEvent;

        bool IsDebugging { get; set; }
        bool PollInhibit { get; set; }
        RadioState Power { get; }
        RadioBand Band { get; }
        bool Scanning { get; }
        Station CurrentStation { get; }
        List<Station> StationList { get; }

        void RadioDAB();
        void DABStationDown();
        void DABStationUp();
        void DABStationFirst();
        void DABStationLast();
        void DABStationSearchAndStore();
        void DABTuneStation();
        void DABTuneDirectStation(Station station);
        void RadioTune(Station d);
        void DABScan();
        void DABInfo(Int32 item);
         void RadioFM();
        void FMAuto();
        void FMMono();
        void FMScanDown();
        void FMScanUp();
        void FMScanStop();
        /// <summary>
        /// The interface leaves the unit of the Int32 frequency to the implementer.
        /// </summary>
        Boolean FMTuneFreq(Int32 frequency);
        void FMTuneUp();
        void FMTuneDown();
        Int32 Open(String serialPortName);
        void Close();
        void RadioOff();
        /// <summary>
        /// Takes the band to start on; the overload below takes none.
        /// </summary>
        void RadioOn(RadioBand band);
        void RadioOn();
        void PollRadioStatus();
   }
}
