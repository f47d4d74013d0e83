/*
 * Event data for FM scanning: a flag for whether a scan is still running, and the frequency as
 * text. Both are fixed at construction and exposed read-only.
 */
using System;

namespace DABRadio
{
    public class FMScanEventArgs :EventArgs
    {
        private string _frequency;
        private bool _scanning;
        /// <summary>
        /// The flag comes before the frequency here, the reverse of the property order.
        /// </summary>
        public FMScanEventArgs(bool Scanning, string Frequency)
        {
            _scanning = Scanning;
            _frequency = Frequency;
        }

        public string Frequency
        {
            get
            {
                return _frequency;
            }
        }

        public bool Scanning
        {
            get
            {
                return _scanning;
            }
        }
    }
}
