/*
 * Event data carrying the stations found by a DAB scan, held in a list this object creates at
 * construction.
 */
using System;
using System.Collections.Generic;

namespace DABRadio
{
    public class DabStationsScannedEventArgs :EventArgs
    {
        private List<Station> _StationList;

        public DabStationsScannedEventArgs(IEnumerable<Station> stationList)
        {
            // Copying into a new list keeps later changes to the caller's sequence from reaching
            // handlers. A null sequence throws ArgumentNullException.
            _StationList = new List<Station>(stationList);
        }

        public List<Station> StationList
        {
            get
            {
                return _StationList;
            }
        }
    }
}
