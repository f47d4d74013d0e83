/*
 * Event data for a station; the constructor stores whatever station.Clone() returns, so passing
 * null throws there.
 */
using System;

namespace DABRadio
{
    public class DabStationEventArgs : EventArgs
    {
        private Station _station;

        public DabStationEventArgs(Station station)
        {
            _station = station.Clone();
        }

        public Station DABNewStation
        {
            get { return _station; }
        }
    }
}
