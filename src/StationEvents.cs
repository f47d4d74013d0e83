using System;

namespace DABRadio
{
    /// <summary>
    /// Event arguments confering the power status of the Radio hardware
    /// </summary>
    public class RadioPowerEventArgs : EventArgs
    {
        private RadioState _power;

        /// <summary>
        /// Initializes a new instance of the <see cref="RadioPowerEventArgs"/> class.
        /// </summary>
        /// <param name="Power">The power.</param>
        public RadioPowerEventArgs(RadioState Power)
        {
            _power = Power;
        }

        /// <summary>
        /// Gets the power of the connected hardware devices
        /// </summary>
        /// <value>The RadioState</value>
        public RadioState Power
        {
            get { return _power; }
        }
    }



    /// <summary>
    /// Event containing Information about a tuned FM station
    /// </summary>
    public class FmTuneEventArgs : EventArgs
    {

        private string _freq;

        /// <summary>
        /// Initializes a new instance of the <see cref="FmTuneEventArgs"/> class.
        /// </summary>
        /// <param name="Frequency">The tuned frequency</param>
        public FmTuneEventArgs(string Frequency)
        {
            // Kept as text; Freq parses it again on every read.
            _freq = Frequency;

        }

        /// <summary>
        /// Gets the Frequency in MHz
        /// </summary>
        /// <value>The frequency.</value>
        public string Frequency
        {
            get { return _freq; }
        }

        /// <summary>
        /// Gets the freq in hertz.
        /// </summary>
        /// <value>The freq.</value>
        public int Freq
        {
            get
            {
                // Unlike Station.Freq this ignores the band. The text is multiplied by 1000 and
                // truncated, so "98.5" and "98.5004" both give 98500. Unparsable or null text
                // gives 0.
                decimal myFreq = 0;
                decimal.TryParse(_freq, out myFreq);
                myFreq = myFreq * 1000;
                return (int)myFreq;
            }
        }

    }

    /// <summary>
    /// Event containing a Station Name
    /// </summary>
    public class StationNameEventArgs : EventArgs
    {


        private string _frequency;
        private string _name;


        /// <summary>
        /// Initializes a new instance of the <see cref="StationNameEventArgs"/> class.
        /// </summary>
        /// <param name="Name">The station name.</param>
        /// <param name="Frequency">The station fequency.</param>
        public StationNameEventArgs(string Name, string Frequency)
        {
            _name = Name;
            _frequency = Frequency;


        }

        /// <summary>
        /// Gets the Station Frequency.
        /// </summary>
        /// <value>The S freq.</value>
        public string Frequency
        {
            get { return _frequency; }
        }

        /// <summary>
        /// Gets the name of the station.
        /// </summary>
        /// <value>The name of the station.</value>
        public string Name
        {
            get { return _name; }
        }
    }


    /// <summary>
    /// Event containing Information about a tuned DAB station
    /// </summary>
    public class DabTuneEventArgs : EventArgs
    {
        private Station _station;
        /// <summary>
        /// Initializes a new instance of the <see cref="DabTuneEventArgs"/> class.
        /// </summary>
        /// <param name="stationName">Name of the Station tuned to.</param>
        /// <param name="multiplex">This stations Multiplex.</param>
        /// <param name="frequency">This stations frequency.</param>
        /// <param name="genre">String containg the stations programme type.</param>
        /// <param name="tuning">The tuning status of this station.</param>
        /// <param name="rawTuningInfo">The raw DAB tuning info for this station.</param>
        public DabTuneEventArgs(String stationName, String multiplex, String frequency, string genre, TuningStatus tuning, byte[] rawTuningInfo)
        {
            // The values are held in a Station and the properties below read through it. The
            // frequency is kept in its FmFrequency field.
            _station = new Station();
            _station.StationName = stationName;
            _station.Multiplex = multiplex;
            _station.FmFrequency = frequency;
            _station.Genre = genre;
            _station.Tuning = tuning;
            // The tuning bytes are copied into the event's own 33-byte buffer, so later changes to
            // the caller's array do not reach handlers. More than 33 bytes throws
            // ArgumentException, and null throws.
            Array.ConstrainedCopy(rawTuningInfo, 0, _station.RawDabTuningInfo, 0, rawTuningInfo.Length);
        }

        /// <summary>
        /// Gets the name of the station.
        /// </summary>
        /// <value>The name of the station.</value>
        public string StationName
        {
            get { return _station.StationName; }
        }

        /// <summary>
        /// Gets the multiplex.
        /// </summary>
        /// <value>The multiplex.</value>
        public string Multiplex
        {
            get { return _station.Multiplex; }
        }

        /// <summary>
        /// Gets the frequency.
        /// </summary>
        /// <value>The frequency.</value>
        public string Frequency
        {
            get { return _station.FmFrequency; }
        }

        /// <summary>
        /// Gets the programme type.
        /// </summary>
        /// <value>The genre.</value>
        public string Genre
        {
            get { return _station.Genre; }
        }

        /// <summary>
        /// Gets the tuning status.
        /// </summary>
        /// <value>The tuning status.</value>
        public TuningStatus Tuning
        {
            get { return _station.Tuning; }
        }
        /// <summary>
        /// Gets the Raw DAB tuning Info for this station 
        /// </summary>
        public byte[] RawDabTuningInfo 
        { 
            // Hands out the internal buffer, so a handler writing into it changes what every later
            // handler sees.
            get {return _station.RawDabTuningInfo;} 
        }
    }

    /// <summary>
    /// Event arguments containing a message to be displayed if the dbug UI is enabled
    /// </summary>
    public class DisplayFaultEventArgs : EventArgs
    {
        private string _Text;

        /// <summary>
        /// Initializes a new instance of the <see cref="DisplayFaultEventArgs"/> class.
        /// </summary>
        /// <param name="Message">The message to display.</param>
        public DisplayFaultEventArgs(string Message)
        {
            _Text = Message;
        }

        /// <summary>
        /// Gets The string ssent to be displayed
        /// </summary>
        public string DebugMessage
        {
            get { return _Text; }
        }
    }
}
