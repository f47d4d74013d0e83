using System;
using System.Text;
using System.Xml.Serialization;

namespace DABRadio
{
    /// <summary>
    /// A class representing a Radio Station (DAB or FM) with all relevant details
    /// </summary>
    [Serializable()]
    public class Station
    {

        private byte[] _rawDabTuningInfo = new byte[33];

        /// <summary>
        /// Gets or sets the raw DAB tuning info.
        /// </summary>
        /// <value>The raw DAB tuning bytes</value>
        public byte[] RawDabTuningInfo
        {
            // Returns the live buffer, so writing into it changes this station.
            get { return _rawDabTuningInfo; }
            // Copies into the fixed 33-byte buffer rather than replacing it, so the array
            // reference never changes. A longer array throws ArgumentException and null throws. A
            // shorter array overwrites only its own length and leaves the old tail bytes in place.
            set { Array.ConstrainedCopy(value, 0, _rawDabTuningInfo, 0, value.Length); }
        }
        private RadioBand _band;

        /// <summary>
        /// Gets or sets the band to use when tuning.
        /// </summary>
        /// <value>The band AM,FM or DAB</value>
        public RadioBand Band
        {
            get { return _band; }
            set { _band = value; }
        }

        private string _stationName;
        /// <summary>
        /// Gets or sets the name of the station.
        /// </summary>
        /// <value>The name of the station.</value>
        public string StationName
        {
            get { return _stationName; }
            set { _stationName = value; }
        }

        private string _shortStationName;
        public string ShortStationName
        {
            get { return _shortStationName; }
            set { _shortStationName = value; }
        }
        private string _stationGenre;		// DAB only, shows the type of the station like Pop or News.

        private string _stationMux;			// DAB only, shows the station multiplex.

        private string _stationFmFreq;

        /// <summary>
        /// Gets or sets the Fm/Am frequency of the channel.
        /// </summary>
        /// <value>The Fm/Am frequency.</value>
        public string FmFrequency
        {
            get { return _stationFmFreq; }
            set { _stationFmFreq = value; }
        }

        private string _stationRdsText;

        /// <summary>
        /// Gets or sets the RDS text, can be different from the station name.
        /// </summary>
        /// <value>The station RDS text.</value>
        public string RdsText
        {
            get { return _stationRdsText; }
            set { _stationRdsText = value; }
        }
        private AudioMode _audio;

        /// <summary>
        /// Gets or sets the audio mode (mono or stereo) of the station.
        /// </summary>
        /// <value>The AudioMode.</value>
        public AudioMode Audiomode
        {
            get { return _audio; }
            set { _audio = value; }
        }
        private string _bitRate; 			// DAB only, bit rate tells the audio quality of the station.
        private byte _ber;
        /// <summary>
        /// DAB BER value, should be zero.
        /// </summary>
        /// <value>The ber.</value>
        public byte BER
        {
            get { return _ber; }
            set { _ber = value; }
        }
        private TuningStatus _stationTuning;

        /// <summary>
        /// Gets or sets the this stations tuning status.
        /// </summary>
        /// <value>The tuning.</value>
        public TuningStatus Tuning
        {
            get { return _stationTuning; }
            set { _stationTuning = value; }
        }

        private int _signal;

        /// <summary>
        /// Gets or sets the signal quality.
        /// </summary>
        /// <value>The signal.</value>
        public int SignalQuality
        {
            get { return _signal; }
            set { _signal = value; }
        }
        /// <summary>
        /// Gets the stations frequency.
        /// </summary>
        /// <value>The freq.</value>
        public int Freq
        {
            get
            {
                // Only FM yields a value: "98.5" gives 98500 and fractions below 0.001 are cut
                // off. Unparsable or null text leaves 0, as do DAB and AM. Parsing follows the
                // current culture's number format.
                decimal myFreq = 0;
                if (_band == RadioBand.FM)
                {
                    decimal.TryParse(_stationFmFreq, out myFreq);
                    myFreq = myFreq * 1000;
                }
                return (int)myFreq;
            }
        }

        /// <summary>
        /// Gets or sets the genre of music or information this stations broadcasts.
        /// </summary>
        /// <value>The genre.</value>
        public string Genre
        {
            get { return _stationGenre; }
            set { _stationGenre = value; }
        }
        /// <summary>
        /// Gets or sets the multiplex this station is part of.
        /// </summary>
        /// <value>The multiplex name.</value>
        public string Multiplex
        {
            get { return _stationMux; }
            set { _stationMux = value; }
        }


        /// <summary>
        /// Clears this instance of any saved values
        /// </summary>
        public void Clear()
        {
            _stationFmFreq = "";
            // Leaves an idle stereo FM station with empty strings and all tuning bytes zero, so
            // IsValid is false afterwards.
            Array.Clear(this._rawDabTuningInfo, 0, this._rawDabTuningInfo.Length);
            _stationName = "";
            _shortStationName = "";
            _stationRdsText = "";
            _stationGenre = "";
            _stationMux = "";
            _stationTuning = TuningStatus.Idle;
            _bitRate = "";
            _audio = AudioMode.Stereo;
            _band = RadioBand.FM;
            _ber = 0;
            _signal = 0;
        }

        /// <summary>
        /// Clears the DAB frequency, must be called before tuning a DAB frequency to the library
        /// </summary>
        public void ClearDabFreq()
        {
            // Zeroing first matters because the RawDabTuningInfo setter only overwrites as many
            // bytes as it is given. Without this, a shorter tuning block would keep the trailing
            // bytes of the previous station.
            for (int index = 0; index < this._rawDabTuningInfo.Length; index++)
            {
                _rawDabTuningInfo[index] = 0;
            }
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns>A new station identical to this</returns>
        public Station Clone()
        {
            Station newStation = new Station();
            newStation._stationFmFreq = this._stationFmFreq;
            newStation._audio = this._audio;
            newStation._band = this._band;
            newStation._ber = this._ber;
            newStation._bitRate = this._bitRate;
            newStation._stationGenre = this._stationGenre;
            newStation._stationMux = this._stationMux;
            newStation._stationName = this._stationName;
            newStation._shortStationName = this._shortStationName;
            newStation._signal = this._signal;
            newStation._stationRdsText = this._stationRdsText;
            newStation._stationTuning = this._stationTuning;
            // The tuning bytes go into the clone's own buffer so the two stations never share
            // them. The strings can be shared because they are immutable.
            Array.Copy(this._rawDabTuningInfo, newStation._rawDabTuningInfo, this._rawDabTuningInfo.Length);
            return newStation;
        }

        /// <summary>
        /// Determines whether this instance contains valid tuning info for the needed frequency type
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance is valid; otherwise, <c>false</c>.
        /// </returns>
        public Boolean IsValid
        {
            get
            {
                // DAB is valid when any tuning byte is non-zero. Every other band needs a non-zero
                // Freq, which only FM can give, so AM stations are never valid.
                if (_band == RadioBand.DAB)
                {
                    // 33 bytes sum to at most 8415, so the total cannot overflow and is zero only
                    // when every byte is zero.
                    int total = 0;
                    foreach (byte value in _rawDabTuningInfo)
                    {
                        total += value;
                    }
                    return (total != 0);
                }
                else return (Freq != 0);
            }
        }

        /// <summary>
        ///  The fecs, esnemble and audio bit rate for this transport
        /// </summary>
        public string BitRate
        {
            get { return _bitRate; }
            set { _bitRate = value; }
        }

        /// <summary>
        /// Hash bytes of the entire station .
        /// </summary>
        /// <returns>The 16 bit Hash of this station</returns>
        public int GetStationHash()
        {
            // Both branches overwrite this, so the result always lies in 0 to 65535 and -1 is
            // never returned.
            int bigHash = -1;
            if (_band == RadioBand.DAB)
            {
                     // The whole 33-byte buffer is hashed, trailing zeros included, so two DAB
                     // stations hash alike only when every tuning byte matches.
                     bigHash = BufferCRC(RawDabTuningInfo);
            }
            else
            {
                ASCIIEncoding ae = new ASCIIEncoding();
                // The frequency text and band name are hashed exactly as written, so "98.5FM" and
                // "98.50FM" give different hashes. A null frequency adds nothing, and characters
                // outside ASCII become '?'.
                string hashInput = FmFrequency + Band.ToString();
                byte[] bytes = ae.GetBytes(hashInput);
                bigHash = BufferCRC(bytes);
            }
            return bigHash;
        }

        /// <summary>
        /// Checksum calculation
        /// </summary>
        /// <param name="Buffer">The buffer.</param>
        /// <returns> a 16 bit CRC</returns>
        private ushort BufferCRC(byte[] Buffer)
        {
            // A 16-bit CRC with polynomial 0x1021 and start value 0xFFFF. Bits are taken most
            // significant first and the result is inverted, so an empty buffer gives 0xFFFF ^
            // 0xFFFF = 0.
            UInt16 CRC = 0xFFFF;
            for (int Index = 0; Index < Buffer.Length; Index++)
            {
                UInt16 b = Buffer[Index];
                CRC ^= (UInt16)(b << 8);
                for (int i = 0; i <= 7; i++)
                {
                    if ((CRC & 0x8000) == 0x8000)
                    {
                        // The shift promotes to int, so the casts keep the register at 16 bits and
                        // drop the bit shifted out of the top.
                        CRC = (UInt16)((UInt16)(CRC << 1) ^ 0x1021);
                    }
                    else
                    {
                        CRC = (UInt16)(CRC << 1);
                    }
                }
            }
            return ((UInt16)(CRC ^ 0xFFFF));
        }
    }
}
