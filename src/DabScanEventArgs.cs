/*
 * Event data for a DAB scan progress report. The constructor stores a percentage, a count and a
 * multiplex name, and read-only properties return them unchanged.
 */
using System;

namespace DABRadio
{
    public class DabScanEventArgs : EventArgs
    {
        private int _pc;
        private int _count;
        private string _mux;
        /// <summary>
        /// Values are kept exactly as passed, with no range or null check, so Percent may lie
        /// outside 0 to 100.
        /// </summary>
        public DabScanEventArgs(int Percent, int Count, string Multiplex)
        {
            _pc = Percent;
            _count = Count;
            _mux = Multiplex;
        }

        public int Percent
        {
            get
            {
                return _pc;
            }
        }
        public int Count
        {
            get
            {
                return _count;
            }
        }

        public string Multiplex
        {
            get
            {
                return _mux;
            }
        }
    }
}
