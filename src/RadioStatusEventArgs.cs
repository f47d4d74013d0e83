/*
 * Read-only event data reporting the radio's band, audio mode, bitrate and signal. The constructor
 * stores each argument as given, and properties with getters only expose them, so the values are
 * fixed once the event is raised.
 */
using System;

namespace DABRadio
{
    /// <summary>
    /// Structure for RadioStatusEventArgs. Hold communication between Radio and MCU. 
    /// </summary>
    public class RadioStatusEventArgs : EventArgs
    {
        private AudioMode _audioMode;
        private string _bitrate;
        /// <summary>
        /// Raw integer signal value; no range or unit is checked here.
        /// </summary>
        private Int32 _signal;
        private RadioBand _band;

        /// <summary>
        /// Constructor for RadioStatusEventArgs
        /// </summary>
        public RadioStatusEventArgs(RadioBand band, AudioMode audioMode, string bitrate, Int32 signal)
        {
            _audioMode = audioMode;
            _bitrate = bitrate;
            _signal = signal;

            _band = band;
        }

        public AudioMode AudioMode
        {
            get { return _audioMode; }
        }

        /// <summary>
        /// Bitrate is carried as text, not a number, and the property name is lowercase.
        /// </summary>
        public string bitrate
        {
            get { return _bitrate; }
        }

        public Int32 Signal
        {
            get { return _signal; }
        }

        public RadioBand Band
        {
            get { return _band; }
        }

    }
}
