using System;

namespace DABRadio
{
    /// <summary>
    /// Structure for RadioBandEventArgs. Hold communication between Radio and MCU. 
    /// </summary>
    public class RadioBandEventArgs : EventArgs
    {
        /// <summary>
        /// Set only in the constructor, so the band cannot change after the event is raised.
        /// </summary>
        private RadioBand _band;

        /// <summary>
        /// Constructor for RadioBandEventArgs
        /// </summary>
        public RadioBandEventArgs(RadioBand band)
        {
            _band = band;
        }

        public RadioBand Band
        {
            get { return _band; }
        }

    }
}
