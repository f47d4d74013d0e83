#define DEBUG

namespace DABRadio.Venice7Slave
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO.Ports;
    using System.Reflection;
    using System.Text;
    using System.Timers;

    /// <summary>
    /// Public commands only queue work. Results come back later as events, most of them from the
    /// DataReceived handler, which SerialPort runs on a secondary thread; the rest come from timer
    /// threads, or from the caller's thread when a method calls CheckForChange itself. Subscribers
    /// that touch a UI must marshal to it themselves.
    /// </summary>
    public class Venice7Slave : IDabRadio
    {
        /// <summary>
        /// Created once in the constructor and reused across Open calls. Open sets the name and
        /// 115200 baud 8N1 and opens it, and the finalizer disposes it.
        /// </summary>
        private readonly SerialPort _serialPort;
        /// <summary>
        /// Commands waiting for the module. The head stays queued while it is in flight and is
        /// removed only by a reply with a matching sequence id or by the timeout handler, so one
        /// command at a time is outstanding. Guarded by _queueLock.
        /// </summary>
        private readonly Queue<ModuleCommand> _queue;
        /// <summary>
        /// One-shot reply timer. SendQueuedItemToModule enables it, ProcessMessage disables it on
        /// any message, and its handler disables itself before it resends, drops or gives up. The
        /// interval is 1000 ms, except after a reset, when it is 5000 ms until the startup message
        /// arrives.
        /// </summary>
        private readonly System.Timers.Timer _timerCommTimeout;
        /// <summary>
        /// Reassembly buffer for messages split over several 32-byte chunks; it is cleared after
        /// each processed message and by Open and Close.
        /// </summary>
        private readonly List<byte> _Message;
        /// <summary>
        /// Counts reply timeouts in a row, and any processed message sets it back to zero. In the
        /// timeout handler, 1 means resend, 2 means drop the head, and 3 or more means clear the
        /// queue.
        /// </summary>
        private int _errorCount;
        /// <summary>
        /// True from a reset until the startup message arrives. While it is set, a timeout means
        /// the module was not found rather than that a reply was lost.
        /// </summary>
        private bool _waitingForAtr;
        /// <summary>
        /// Sends periodic status requests while a band is playing. The FM-on and DAB-on replies
        /// enable it at 1000 ms; power off, the startup message, FM seeking and CMD_RadioOff
        /// disable it.
        /// </summary>
        private readonly System.Timers.Timer _timerPolling;
        /// <summary>
        /// Set by the owner through PollInhibit to pause status polling without stopping the timer.
        /// </summary>
        private bool _pollInhibit = false;

        /// <summary>
        /// Changed only by power replies, and reset to off by Open. Most Raise methods drop their
        /// event while it is RadioOff.
        /// </summary>
        private RadioState _power;
        /// <summary>
        /// Holds the requested band before power-on (from RadioOn(band), or FM from Open), then the
        /// band that the power-on or FM goto reply reports.
        /// </summary>
        private RadioBand _band;

        /// <summary>
        /// Stations gathered by the preview walk after a DAB scan. StationList and the scanned
        /// event hand out this same instance, and the next walk clears it.
        /// </summary>
        private readonly List<Station> _stationList;
        /// <summary>
        /// True from the end of a DAB frequency scan until every found preview has been stored. It
        /// routes preview replies into _stationList instead of DabStationPreviewEvent.
        /// </summary>
        private bool _isStationScanning;
        /// <summary>
        /// Summed from each scan progress update, this is the number of previews the walk expects
        /// to store. As a byte, any sum past 255 wraps.
        /// </summary>
        private byte _dabScanStationsFound;      // Used for setting stations found, among other stuff.
        private int _dabTransponders;            // 1 transponder = 4017 scan... up to ~ 49 transponders (I THINK)
        /// <summary>
        /// Index of the next preview to store. Only at 0, before the walk has stored anything, does
        /// DABStationSearchAndStore start the walk.
        /// </summary>
        private int _dabChannelsFoundProgress;   // Used for stepping things during station scan.
        /// <summary>
        /// True while the module is scanning, either a DAB frequency scan or an FM seek. It stops
        /// polling and blocks DAB navigation, tuning and a second DABScan.
        /// </summary>
        private bool _isScanning;
        /// <summary>
        /// Written only by the calendar-time reply, and only logged.
        /// </summary>
        private string _dateTime;
        /// <summary>
        /// Set by CMD_RadioOff; while it is true, RaiseRadioPowerEvent raises nothing. The FM-on
        /// and DAB-on replies clear it, but only after raising their own power event, so a band
        /// switch reports neither the off nor the on.
        /// </summary>
        private bool _supressPowerOffEvent;      // Hack for now, we may not generate this event when scanning
        public List<Station> StationList { get { return _stationList; } }
        /// <summary>
        /// Gates all Dump output and the fault event; it is set through IsDebugging.
        /// </summary>
        private bool _isDebugging = false;
        private const bool IsDebuggingToEvent = false;
        private const bool IsDebugComs = false;



        /// <summary>
        /// Holds the desired set of fields for the current station
        /// </summary>
        /// 
        private readonly Station _station = new Station();

        /// <summary>
        /// Values last reported to subscribers. CheckForChange compares them field by field with
        /// _station, so each event fires only on a change.
        /// </summary>
        private readonly Station _stationLast = new Station();

        /// <summary>
        /// Station for DAB stepper thru, scanner, etc...
        /// </summary>
        private readonly Station _newStation = new Station();

        #region Events

        /// <summary>
        /// Radio status has been updated. Fires when any of the radio status flags update.
        /// </summary>
        public event EventHandler<RadioStatusEventArgs> RadioStatusEvent;

        /// <summary>
        /// Radio is powered on and has gone through initialisation procedure.
        /// </summary>
        public event EventHandler RadioInitializedEvent;

        /// <summary>
        /// Radio could not be detected on supplied port.
        /// </summary>
        public event EventHandler RadioNotFoundEvent;

        /// <summary>
        /// Radio power status has changed. *** Warning, turning off the radio causes event to fire - this may not be what we want to happen on program restart ***
        /// </summary>
        public event EventHandler<RadioPowerEventArgs> RadioPowerEvent;

        /// <summary>
        /// Radio scrolling text message has changed.
        /// </summary>
        public event EventHandler<RadioTextEventArgs> RadioTextEvent;

        /// <summary>
        /// Radio band has changed.
        /// </summary>
        public event EventHandler<RadioBandEventArgs> RadioBandEvent;

        /// <summary>
        /// Current DAB station preview has changed.
        /// </summary>
        public event EventHandler<DabStationEventArgs> DabStationPreviewEvent;

        /// <summary>
        /// Current DAB station has changed.
        /// </summary>
        public event EventHandler<DabTuneEventArgs> DabTuneEvent;

        /// <summary>
        /// The DAB scan progress has advanced (scan is complete when progress is at 100 percent).
        /// </summary>
        public event EventHandler<DabScanEventArgs> DabScanEvent;

        /// <summary>
        /// The search for DAB stations is complete.
        /// </summary>
        public event EventHandler<DabStationsScannedEventArgs> DabStationsScannedEvent;

        /// <summary>
        /// When tunning a station this will be fired as the Radio is tuned.
        /// </summary>
        public event EventHandler<FmTuneEventArgs> FmTuneEvent;

        /// <summary>
        /// When tunning stations during an FM scan this will be fired.
        /// </summary>
        public event EventHandler<FMScanEventArgs> FmScanEvent;

        /// <summary>
        /// Station name has changed as we're scanning through them...
        /// </summary>
        public event EventHandler<StationNameEventArgs> FmStationNameEvent;

        /// <summary>
        /// Fires when an internal debug display event happens.
        /// </summary>
        public event EventHandler<DisplayFaultEventArgs> DisplayFaultEvent;




        /// <summary>
        /// Display a fault on our fault screen.
        /// </summary>
        private void RaiseDisplayFaultEvent(string msg)
        {
            // Nothing reaches the fault screen unless debugging is on.
            if (!_isDebugging) return;
            msg = "Venice7Slave-> " + msg;
            if (DisplayFaultEvent != null)
            {
                DisplayFaultEventArgs args = new DisplayFaultEventArgs(msg);

                DisplayFaultEvent(this, args);
            }
        }

        /// <summary>
        /// Let any subscribers know that we have failed to find the radio hardware.
        /// </summary>
        private void RaiseRadioNotFoundEvent()
        {
            if (RadioNotFoundEvent != null)
            {
                // Passes null as the event data, so handlers must not read it.
                RadioNotFoundEvent(this, null);
            }
        }


        /// <summary>
        /// Let any subscribers know that the radio has been initialised.
        /// </summary>
        private void RaiseRadioInitializedEvent()
        {
            if (RadioInitializedEvent != null)
            {
                RadioInitializedEvent(this, null);
            }
        }

        private void RaiseDabScanEvent(int pc, int count, string mux)
        {
            // As in most Raise methods, the event is dropped while _power is off. This also covers
            // the gap between the off reply and the on reply during a band switch.
            if (_power == RadioState.RadioOff) return;


            if (DabScanEvent != null)
            {
                DabScanEventArgs args = new DabScanEventArgs(pc, count, mux);

                DabScanEvent(this, args);
            }
        }


        /// <summary>
        /// During station collection, each preview reply adds a copy of _newStation to the list and
        /// asks for the next service, until the progress counter reaches the number of stations
        /// found. Then it publishes the whole list once.
        /// </summary>
        private void RaiseDabStationEvent(Station station)
        {
            // A preview that arrives after power-off is ignored, and the walk stays where it
            // stopped.
            if (_power == RadioState.RadioOff) return;

            if (_isStationScanning)
            {
                // Found previews are stored, the first from DABStationFirst; the next one raises
                // the list.
                if (_dabChannelsFoundProgress < _dabScanStationsFound)
                {
                    Dump("RaiseDabStationEvent() ****** Auto station scan number " + _dabChannelsFoundProgress.ToString() + " " + station.StationName + " " + station.FmFrequency + " " + station.ShortStationName + "******");

                    // A clone is stored because _newStation is reused and overwritten by the next
                    // preview reply. Adding the object itself would fill the list with references
                    // to one station.
                    _stationList.Add(_newStation.Clone());
                    Dump(_newStation.StationName);
                    // DABStationUp queues the next preview only when _isScanning is false, and the
                    // final scan update has already cleared it.
                    DABStationUp();
                    _dabChannelsFoundProgress++;
                }
                else
                {
                    // If zero stations were found, the very first preview lands here. The list was
                    // just cleared, so subscribers get an empty list; with no subscriber, the
                    // method returns after ending the walk.
                    _isStationScanning = false;

                    if (DabStationsScannedEvent == null) return;

                    foreach (Station s in _stationList)
                    {
                        Dump("RaiseDabStationEvent() Station: " + s.StationName);
                    }
                    DabStationsScannedEventArgs args = new DabStationsScannedEventArgs(_stationList);

                    DabStationsScannedEvent(this, args);
                }
            }
            else
            {
                if (DabStationPreviewEvent != null)
                {
                    Dump("RaiseDabStationEvent() DABStation: " + station.StationName);
                    DabStationEventArgs args = new DabStationEventArgs(station);

                    DabStationPreviewEvent(this, args);
                }
            }
        }


        /// <summary>
        /// Let any subscribers know that a new DAB station has been tuned.
        /// </summary>
        /// <param name="station"></param>
        private void RaiseDabTuneEvent(Station station)
        {
            if (_power == RadioState.RadioOff) return;


            if (DabTuneEvent != null)
            {
                DabTuneEventArgs args = new DabTuneEventArgs(
                                                    station.StationName, 
                                                    station.Multiplex, 
                                                    station.FmFrequency, 
                                                    station.Genre, 
                                                    station.Tuning,
                                                    station.RawDabTuningInfo);

                DabTuneEvent(this, args);
            }

            // A tune update during the walk starts it only while progress is still 0. Once the
            // first preview is stored, later tune updates do nothing here.
            if (_isStationScanning)
            {
                DABStationSearchAndStore();
            }
        }


        private void RaiseFmScanEvent(bool scanning, string frequency)
        {
            if (_power == RadioState.RadioOff) return;

            if (FmScanEvent != null)
            {
                FMScanEventArgs args = new FMScanEventArgs(scanning, frequency);

                FmScanEvent(this, args);
            }
        }


        private void RaiseFmTuneEvent(Station station)
        {
            if (_power == RadioState.RadioOff) return;

            if (FmTuneEvent != null)
            {
                FmTuneEventArgs args = new FmTuneEventArgs(station.FmFrequency);

                FmTuneEvent(this, args);
            }
        }



        private void RaiseRadioBandEvent(RadioBand band)
        {
            if (_power == RadioState.RadioOff) return;

            if (RadioBandEvent != null)
            {
                RadioBandEventArgs args = new RadioBandEventArgs(band);

                RadioBandEvent(this, args);
            }
        }




        private void RaiseRadioPowerEvent(RadioState power)
        {
            // The check comes before the subscriber test, so a suppressed change is lost rather
            // than delayed.
            if (_supressPowerOffEvent) return;

            if (RadioPowerEvent != null)
            {
                RadioPowerEventArgs args = new RadioPowerEventArgs(power);

                RadioPowerEvent(this, args);
            }
        }



        /// <summary>
        /// Let any subscribers know that radio status has changed.
        /// </summary>
        /// <param name="band"></param>
        /// <param name="mode"></param>
        /// <param name="bitrate"></param>
        /// <param name="quality"></param>
        private void RaiseRadioStatusEvent(RadioBand band, AudioMode mode, string bitrate, int quality)
        {
            // Unlike most Raise methods this one is not gated on _power, so status changes found
            // by CheckForChange reach subscribers even while the radio is off.
            if (RadioStatusEvent != null)
            {
                RadioStatusEventArgs args = new RadioStatusEventArgs(band, mode, bitrate, quality);

                RadioStatusEvent(this, args);
            }
        }


        private void RaiseNameEvent(string name, string frequency)
        {
            if (_power == RadioState.RadioOff) return;

            if (FmStationNameEvent != null)
            {
                StationNameEventArgs args = new StationNameEventArgs(name, frequency);

                FmStationNameEvent(this,  args);
            }
        }

        private void RaiseRadioTextEvent(string radioText)
        {
            if (_power == RadioState.RadioOff) return;

            if (RadioTextEvent != null)
            {
                RadioTextEventArgs args = new RadioTextEventArgs(radioText);

                RadioTextEvent(this, args);
            }
        }

        #endregion Events

        /// <summary>
        /// Builds the queue, buffers, port and timers but opens nothing. Both timers start
        /// disabled, and the polling timer keeps the System.Timers default of 100 ms until a
        /// power-on reply sets 1000 ms.
        /// </summary>
        public Venice7Slave()
        {
            _queue = new Queue<ModuleCommand>();
            _Message = new List<byte>();

            _stationList = new List<Station>();

            // A failure while creating the port is only logged.
            try
            {
                _serialPort = new SerialPort();
                _serialPort.DataReceived += new SerialDataReceivedEventHandler(_SerialPort_DataReceived);
            }
            catch (Exception e)
            {
                Dump("Exception Constructor Serial Set-up: " + e.Message);
            }

            _timerPolling = new System.Timers.Timer();
            _timerPolling.Elapsed += new ElapsedEventHandler(_TimerPolling_Elapsed);

            // The 1000 ms reply timeout covers each command; RadioReset raises it to 5000 ms until
            // the startup message arrives.
            _timerCommTimeout = new System.Timers.Timer(1000);
            _timerCommTimeout.Elapsed += new ElapsedEventHandler(_TimerCommTimeout_Elapsed);
        }

        /// <summary>
        /// Detaches the handlers and disposes both timers and the port when the object is
        /// collected. Removing with a new delegate works because delegates compare equal by method
        /// and target.
        /// </summary>
        ~Venice7Slave()
        {
            _timerCommTimeout.Elapsed -= new ElapsedEventHandler(_TimerCommTimeout_Elapsed);
            _timerCommTimeout.Dispose();
            _timerPolling.Elapsed -= new ElapsedEventHandler(_TimerPolling_Elapsed);
            _timerPolling.Dispose();
            _serialPort.DataReceived -= new SerialDataReceivedEventHandler(_SerialPort_DataReceived);
            _serialPort.Dispose();
        }

        /// <summary>
        /// Decodes Length bytes from SourceIndex as ASCII, and bytes above 127 become '?' under the
        /// default fallback. The byte-typed arguments limit both index and length to 255, which is
        /// enough for the 136-byte station records.
        /// </summary>
        private static string ArrayToString(byte[] SourceArray, byte SourceIndex, byte Length)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();
            return encoding.GetString(SourceArray, SourceIndex, Length);
        }

        /// <summary>
        /// Computes a 16-bit CRC with polynomial 0x1021, start value 0xFFFF, most significant bit
        /// first and inverted at the end. It covers exactly the first 30 bytes of a chunk, so the
        /// buffer must hold at least 30 bytes, and the receive handler compares the result with
        /// bytes 30 and 31.
        /// </summary>
        private static UInt16 BufferCRC(byte[] Buffer)
        {
            UInt16 ChkSum = 0xFFFF;

            for (int ByteIndex = 0; ByteIndex < 30; ByteIndex++)
            {
                // Each byte is XORed into the upper eight bits, and then eight shift steps process
                // it bit by bit.
                UInt16 UpperByte = Buffer[ByteIndex];
                ChkSum ^= (UInt16)(UpperByte << 8);

                for (int BitIndex = 0; BitIndex <= 7; BitIndex++)
                {
                    if ((ChkSum & 0x8000) == 0x8000)        // If high bit is high, shift left and XOR
                    {
                        ChkSum = (UInt16)((ChkSum << 1) ^ 0x1021);
                    }
                    else                                    // Else high bit is low, just shift left
                    {
                        ChkSum <<= 1;
                    }
                }
            }

            // The final inversion is part of the check value the module sends.
            return (UInt16)(ChkSum ^ 0xFFFF);
        }

        /// <summary>
        /// Id of the frame most recently written to the port. ProcessMessage compares the echoed id
        /// of each reply with it to decide whether the head of the queue is answered. It starts at
        /// 127, so the first frame after construction carries 128.
        /// </summary>
        private byte _sequenceId = 127;
        /// <summary>
        /// Guards the queue and the sequence id across the caller, receive and timer threads.
        /// Monitor locks are reentrant, so the nested lock in SendQueuedItemToModule does not
        /// block.
        /// </summary>
        private readonly object _queueLock = new Object();

        /// <summary>
        /// Reads four bytes at startIndex as a big-endian signed integer and stores it in _station
        /// as a display string in thousandths, and sets Band to FM. Bytes 00 01 80 C4 give 98500,
        /// then 98.5, then "98.50".
        /// </summary>
        private void GetFMFreq(byte[] message, int startIndex)
        {
            byte[] buff = new byte[4];

            Array.Copy(message, startIndex, buff, 0, 4);
            // The module sends the most significant byte first, and the reversal lets BitConverter
            // read it correctly on little-endian hosts.
            if (BitConverter.IsLittleEndian)
                Array.Reverse(buff);

            // Converting to double keeps the fraction in the division below.
            double temp = BitConverter.ToInt32(buff, 0);
            _station.Band = RadioBand.FM;

            // Convert from drivers freq format to a string
            _station.FmFrequency = (temp / 1000).ToString("##.00");
        }

        /// <summary>
        /// Returns the version of the assembly that holds this driver, not the calling program's.
        /// </summary>
        public string Version()
        {
            var assembly = Assembly.GetExecutingAssembly();
            return assembly.GetName().Version.ToString();
        }



        #region DEBUG Level Output

        /// <summary>
        /// Message appears as regular output, color black
        /// </summary>
        /// <param name="msg"></param>
        private void Dump(string msg)
        {
            // Because of the #define DEBUG at the top, Debug.Print calls in this file stay
            // compiled even in release builds, since Debug.Print is conditional on that symbol.
            // Output still needs _isDebugging.
            if (_isDebugging) Debug.Print("Venice7Slave-DirectDebug->" + msg);
            if (IsDebuggingToEvent) RaiseDisplayFaultEvent(msg);
        }
        #endregion DEBUG Level Output

        /// <summary>
        /// Prints a comm packet to debug out.
        /// </summary>
        /// <param name="buff">byte array containing the packet</param>
        /// <param name="start">start index</param>
        /// <param name="length">number of bytes to dump</param>
        /// <param name="sending">Bool. True when TX from host to Radio module, False when RX to host from Radio module.</param>
        private void DumpBuffer(byte[] buff, int start, int length, bool sending)
        {
            string msg = string.Empty;
            string dir = sending ? "Host  -> " : "Radio -> ";
            // endIndex is inclusive: start 0 with length 3 covers indices 0, 1 and 2.
            int endIndex = start+length-1;

            Dump("");

            // Hex presentation of the buffer
            msg = dir;
            for (int i = start; i <= endIndex; i++)
            {
                // Each byte takes three characters, two hex digits and a space, and the ASCII line
                // below also uses three per byte, so each character sits under its hex value.
                msg = msg + buff[i].ToString("X2") + " ";
            }
            Dump(msg);

            // ASCII presentation of the buffer
            msg = dir;
            for (int i = start; i <= endIndex; i++)
            {
                if (buff[i] >= 32 && buff[i] <= 126)      // If the byte is in printable range print it (aligned for Radio packet structure)
                    msg = msg + Encoding.GetEncoding("iso-8859-1").GetChars(new byte[1] { buff[i] })[0] + "  ";
                else
                    msg = msg + ".  ";
            }
            Dump(msg);
        }

        #region Radio Commands

        private void CMD_DABScan_1()
        {
        }

        private void CMD_DABScan_2()
        {
        }

        /// <summary>
        /// Polling stops first, so no status request is queued behind the power-off. The flag is
        /// stored before sending because the reply may arrive on the receive thread at any moment
        /// after that; band switches pass true and queue their power-on straight after.
        /// </summary>
        private void CMD_RadioOff(bool supressEvent)
        {
            _timerPolling.Enabled = false;
            _supressPowerOffEvent = supressEvent;
            SendCommandToModule(ModuleSystems.Power, ModuleCommands.PowerManager_PowerOff);
            Dump("CMD_RadioOff sent");
        }


        /// <summary>
        /// Reset the radio hardware.
        /// </summary>
        private void RadioReset()
        {
            // Sets the waiting-for-startup state and arms a 5-second timeout before the line is
            // toggled, so a missing module ends in RadioNotFoundEvent.
            _waitingForAtr = true;

            // give us time for the radio to reset...
            _timerCommTimeout.Interval = 5000;
            _timerCommTimeout.Enabled = true;

            // Pulses DTR high for 200 ms, then waits 500 ms. The call blocks its thread for about
            // 0.7 s, and that includes the serial receive thread when a CRC failure triggers it.
            _serialPort.DtrEnable = true;
            System.Threading.Thread.Sleep(200);
            _serialPort.DtrEnable = false;

            System.Threading.Thread.Sleep(500);

            // Drops bytes sent or received around the reset, so the next chunk read starts on a
            // fresh 32-byte boundary.
            _serialPort.DiscardOutBuffer();
            _serialPort.DiscardInBuffer();
        }

        private void SendCommandToModule(ModuleSystems system, ModuleCommands command)
        {
            // Sends with an empty data array.
            SendCommandToModule(system, command, new byte[0]);
        }

        private void SendCommandToModule(ModuleSystems system, ModuleCommands command, params byte[] data)
        {
            lock (_queueLock)
            {
                _queue.Enqueue(new ModuleCommand(system, command, data));

                // The frame is sent now only when the queue goes from empty to one item. Otherwise
                // it waits until the reply to the head, or the timeout, sends the next one.
                // Holding _queueLock across the check and the send keeps the receive thread from
                // dequeuing in between.
                if (_queue.Count == 1)
                    SendQueuedItemToModule();
            }
        }

        /// <summary>
        /// Writes the head of the queue without removing it, so a timeout can resend it.
        /// </summary>
        private void SendQueuedItemToModule()
        {
            lock (_queueLock)
            {
                if (_queue.Count > 0)
                {
                    // Frame layout: start byte, module byte, sequence id, escaped command and
                    // data, then two end bytes. Each body byte takes one slot, or two when
                    // escaped.
                    byte[] buff = new byte[256];

                    ModuleCommand moduleCommand = _queue.Peek();

                    // The command byte goes first, then the data.
                    int LengthBufferToSend = 1 + moduleCommand.Data.Length;

                    // Build the send buffer from the queued module command
                    buff[0] = 0xC0;                         // Command Byte is always 0xC0
                    buff[1] = 0x00;                         // Framing, Module # 0
                    // Send sequence increments and wraps from 191 back to 1, before it is sent, so
                    // ProcessMessage matches the reply's echoed id with the command at the head.
                    if (_sequenceId >= 191) _sequenceId = 1; else _sequenceId++;
                    // The id is assigned when the frame is written, so a resend after a timeout
                    // carries a new id, and only a reply echoing that new id advances the queue.
                    buff[2] = _sequenceId;
                    // As a byte, this index keeps the frame within the 256-byte buffer.
                    byte DestBuffIndex = 3;
                    for (int i = 0; i < LengthBufferToSend; i++)
                    {
                        // Position 0 of the body is the command byte and later positions map to
                        // Data[i - 1], so both go through the same escaping.
                        byte txByte = (i == 0) ? moduleCommand.Command : moduleCommand.Data[i - 1];
                        switch (txByte)
                        {
                            case 0xC0:                              // SLIP packet in data, replace with Radio escape code
                                buff[DestBuffIndex++] = 0xDB;
                                buff[DestBuffIndex] = 0xDC;
                                break;
                            case 0xDB:                              // SLIP escape in data, replace with Radio escape code
                                buff[DestBuffIndex++] = 0xDB;
                                buff[DestBuffIndex] = 0xDD;
                                break;
                            default:                                // Not a SLIP packet, just send the byte
                                buff[DestBuffIndex] = txByte;
                                break;
                        }

                        // After an escape pair the index points at the second byte, so this one
                        // increment serves both the one-byte and two-byte cases.
                        DestBuffIndex++;
                    }

                    // Command Done Byte and Command End Byte only vary in the high bit. And are not ever 
                    // send along with the body of the data packet, so we can always send the same value.

                    buff[DestBuffIndex++] = 0xEF;
                    buff[DestBuffIndex] = 0xC0;             // Command Byte is always 0xC0

                    // The index points at the final C0, hence the +1. A command byte with no data
                    // gives C0 00 id cmd EF C0, with the index at 5, so 6 bytes are written.
                    _serialPort.Write(buff, 0, DestBuffIndex + 1);
                    // Arms the reply timeout; ProcessMessage disables it when any message arrives.
                    _timerCommTimeout.Enabled = true;
                }
            }
        }

        #endregion Radio Commands



        //  ***************************************************
        //  Receive Methods
        //  ***************************************************

        /// <summary>
        /// Reads the received data 32 bytes at a time.
        /// </summary>
        private void _SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // A port that failed to be created leaves nothing to read.
            if (_serialPort == null) return;

            try
            {
                // Only whole 32-byte chunks are read. A shorter tail stays in the port's buffer
                // until a later DataReceived call sees the rest.
                while (_serialPort.IsOpen && _serialPort.BytesToRead >= 32)
                {
                    byte[] data = new byte[32];

                    _serialPort.Read(data, 0, data.Length);

                    // Bytes 30 and 31 hold the CRC of bytes 0 to 29, most significant byte first.
                    if (BufferCRC(data) != ((data[30] << 8) + data[31]))
                    {
                        Dump("_SerialPort_DataReceived: CRC Failed");
                        Dump("Radio CRC: " + ((data[30] << 8) + data[31]).ToString() + " Calc CRC: " + BufferCRC(data).ToString());
                        // A corrupt chunk resets the module, with its 5-second startup wait, and
                        // reading goes on with the next chunk.
                        RadioReset();
                        continue;
                    }


                    // Remove the CRC from the message
                    Array.Resize(ref data, data.Length - 2);

                    // First byte is message type

                    switch (data[0])
                    {
                        // The two type families, 0x1n and 0x2n, are handled alike: n = 0 is a
                        // whole message, 1 the first chunk, 2 a middle chunk and 3 the last chunk.
                        case 0x10:
                        case 0x20:  // Whole message received - process now
                            // A single-chunk message keeps its type byte at index 0, the layout
                            // ProcessMessage expects. Clearing _Message also drops any unfinished
                            // multi-chunk message.
                            ProcessMessage(data);
                            _Message.Clear();
                            break;

                        case 0x11:
                        case 0x21:  // First radio packet - Add to receive buffer
                            // The first chunk is kept whole, type byte included, so the
                            // reassembled message has the same header layout as a single chunk.
                            // Three chunks give 30 + 29 + 29 = 88 bytes.
                            _Message.AddRange(data);
                            break;

                        case 0x12:
                        case 0x22:  // Next radio packet - Add to receive buffer (removing message first byte)
                            // Shifts the payload down over the type byte, and the Resize then
                            // drops the duplicated last byte.
                            Array.Copy(data, 1, data, 0, data.Length - 1);
                            Array.Resize(ref data, data.Length - 1);
                            _Message.AddRange(data);
                            break;

                        case 0x13:
                        case 0x23:  // Last radio packet - Add to receive buffer (removing message first byte) and process message
                            Array.Copy(data, 1, data, 0, data.Length - 1);
                            Array.Resize(ref data, data.Length - 1);
                            _Message.AddRange(data);
                            // Processing runs on this receive thread, inside the read loop, so its
                            // events are raised here too.
                            ProcessMessage(_Message.ToArray());
                            _Message.Clear();
                            break;

                        default:
                            Dump("Unknown command byte received from the Radio: " + data[0]);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a port closed mid-read, ends this call, and remaining
                // chunks wait for the next event.
                Dump("_SerialPort_DataReceived Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Copies each changed field of _station into _stationLast, then raises one event per
        /// group: audio mode, bit rate and quality share the status event, the name has its own,
        /// and radio text has its own. It runs after every received message and after methods that
        /// clear or retune the station, so cleared values also reach subscribers.
        /// </summary>
        private void CheckForChange()
        {
            bool fireStatus = false;
            bool fireStation = false;
            bool fireText = false;

            if (_station.Audiomode != _stationLast.Audiomode)
            {
                _stationLast.Audiomode = _station.Audiomode;
                fireStatus = true;
            }

            if (_station.BitRate != _stationLast.BitRate)
            {
                _stationLast.BitRate = _station.BitRate;
                fireStatus = true;
            }

            if (_station.SignalQuality != _stationLast.SignalQuality)
            {
                _stationLast.SignalQuality = _station.SignalQuality;
                fireStatus = true;
            }

            if (_station.StationName != _stationLast.StationName)
            {
                _stationLast.StationName = _station.StationName;
                fireStation = true;
            }

            if (_station.RdsText != _stationLast.RdsText)
            {
                _stationLast.RdsText = _station.RdsText;
                fireText = true;
            }

            if (fireStatus) RaiseRadioStatusEvent(_band, _station.Audiomode, _station.BitRate, _station.SignalQuality);

            if (fireStation == true)
            {
                // For FM the name event carries the frequency; for DAB it carries the multiplex
                // and the frequency field, joined by a space.
                if (_band == RadioBand.FM) RaiseNameEvent(_station.StationName, _station.FmFrequency);
                else RaiseNameEvent(_station.StationName, _station.Multiplex + " " + _station.FmFrequency);
            }

            if (fireText) RaiseRadioTextEvent(_station.RdsText);
        }

        /// <summary>
        /// Parses one complete message. Header: [1] source module, [2] echoed sequence id, [3]
        /// length, [4] type, [5] number, [6] response code, [7] destination module, with the
        /// payload from index 8. Type 0 messages are then routed by source module: 0x8A is startup,
        /// 0x80 is a command reply, and 0x81 to 0x96 are updates.
        /// </summary>
        private void ProcessMessage(byte[] message)
        {
            // It starts at -1, which no byte can hold, so a message that throws before the id is
            // read cannot advance the queue.
            int sequenceId = -1;
            int sourceModuleId;
            int destinationModuleId;
            int msgDataLen;
            int MsgType;
            int msgNumber;
            int responseCode;

            try
            {
                // Any message counts as contact. The timeout stops and the error count restarts
                // even for updates that answer no command.
                _errorCount = 0;
                _timerCommTimeout.Enabled = false;

                sourceModuleId = message[1];
                sequenceId = message[2];
                msgDataLen = message[3];
                MsgType = message[4];
                msgNumber = message[5];
                responseCode = message[6];
                destinationModuleId = message[7];
                // The length byte counts the four header bytes at indices 4 to 7 plus the payload,
                // so a length of 10 gives 6 payload bytes. A length under 4 makes the size
                // negative and throws, and the catch below logs it.
                byte[] data = new byte[msgDataLen - 4];
                Array.Copy(message, 8, data, 0, msgDataLen - 4);


                // Type 1 with number 3 is logged as no digital signal; other type 1 messages and
                // all type 2 messages are dumped as errors.
                switch (MsgType)
                {
                    case 1:
                        if (msgNumber == 3)
                        {
                            Dump("No Digital Signal");
                        }
                        else
                        {
                            Dump("ERROR- Invalid Command->");
                            DumpBuffer(message, 0, message.Length, false);
                        }
                        break;
                    case 2:
                        Dump("ERROR- Invalid Parameters->");
                        DumpBuffer(message, 0, message.Length, false);
                        break;
                }

                // Returning here, or anywhere else in the try, still runs the finally block, so an
                // error reply still advances the queue.
                if (MsgType != 0) return;

                // Module id of the message sender
                switch (sourceModuleId)
                {
                    // The startup message marks the module as found, restores the 1000 ms timeout
                    // and leaves the radio idle with polling off. RadioInitializedEvent fires
                    // before these fields are reset.
                    case 0x8A:
                        Dump("PM_RadioATRUpdate - ATR received");
                        RaiseRadioInitializedEvent();
                        _waitingForAtr = false;
                        _timerCommTimeout.Interval = 1000;
                        _station.Clear();
                        _isScanning = false;
                        _timerPolling.Enabled = false;

                        break;
                    case 0x80:
                        // Command replies are matched by the module system they answer (the
                        // destination id) and, within it, by their length, which differs per
                        // command.
                        switch ((ModuleSystems)destinationModuleId)
                        {
                            case ModuleSystems.Power:
                                switch (msgDataLen)
                                {
                                    // Power-off reply. RadioPowerEvent is raised with _power
                                    // already off, and the Raise methods gated on power go silent
                                    // from here.
                                    case 4:     // Power off
                                        _power = RadioState.RadioOff;
                                        RaiseRadioPowerEvent(_power);
                                        _station.Clear();
                                        _isScanning = false;
                                        _timerPolling.Enabled = false;
                                        break;
                                    // FM-on reply. The payload starts with the current frequency,
                                    // which is parsed and announced after the band event.
                                    case 10:    // FM on
                                        _power = RadioState.RadioOn;
                                        // The power event is raised before the suppression flag is
                                        // cleared, so when a band switch set the flag, the on
                                        // event is skipped too.
                                        RaiseRadioPowerEvent(_power);
                                        _supressPowerOffEvent = false;
                                        _band = RadioBand.FM;
                                        RaiseRadioBandEvent(_band);
                                        _station.Clear();
                                        GetFMFreq(data, 0);
                                        RaiseFmTuneEvent(_station);
                                        _timerPolling.Interval = 1000;
                                        _timerPolling.Enabled = true;
                                        _isScanning = false;
                                        break;
                                    case 5:     // DAB on
                                        _power = RadioState.RadioOn;
                                        RaiseRadioPowerEvent(_power);
                                        _supressPowerOffEvent = false;
                                        _band = RadioBand.DAB;
                                        RaiseRadioBandEvent(_band);
                                        _station.Clear();
                                        _timerPolling.Interval = 1000;
                                        _timerPolling.Enabled = true;
                                        _isScanning = false;
                                        // A first payload byte of 0 makes the driver start a DAB
                                        // frequency scan straight away.
                                        if (data[0] == 0) SendCommandToModule(ModuleSystems.DABScan, ModuleCommands.DABScan_Start);
                                        break;

                                    default:

                                        break;
                                }

                                break;

                            case ModuleSystems.DABScan:
                                switch (msgDataLen)
                                {
                                    // Scan-start reply. It zeroes the station and transponder
                                    // counts that the progress updates add to.
                                    case 4:
                                        _isScanning = true;
                                        _dabScanStationsFound = 0;
                                        _dabTransponders = 0;
                                        break;
                                    default:
                                        break;
                                }

                                break;
                            case ModuleSystems.DABStation:
                                switch (msgDataLen)
                                {
                                    // Preview reply. It is decoded into _newStation, not _station,
                                    // so the playing station is untouched. Fields: name 0-15,
                                    // short name 16-23, multiplex 29-44, frequency field 68-83,
                                    // genre 83-98, tuning info 99-128.
                                    case 136:
                                        _newStation.Band = RadioBand.DAB;
                                        _newStation.StationName = ArrayToString(data, 0, 16).Trim();
                                        _newStation.ShortStationName = ArrayToString(data, 16, 8).Trim();
                                        _newStation.Multiplex = ArrayToString(data, 29, 16).Trim();
                                        _newStation.FmFrequency = ArrayToString(data, 68, 16).Trim();
                                        _newStation.Genre = ArrayToString(data, 83, 16).Trim();
                                        Array.Copy(data, 99, _newStation.RawDabTuningInfo, 0, 30);
                                        // Goes either to the collection walk or to the preview
                                        // event, depending on _isStationScanning.
                                        RaiseDabStationEvent(_newStation);
                                        break;

                                    default:
                                        break;
                                }

                                break;
                            case ModuleSystems.DABStatus:
                                switch (msgDataLen)
                                {
                                    case 6:     // Ensemble status
                                        // The low four bits select the rate: 1 to 14 map to the
                                        // table below, and 0 or 15 give an empty string. For
                                        // example 0x28 has low bits 8, which gives "128Kbps".
                                        switch (data[0] & 0xf)
                                        {
                                            case 1:
                                                _station.BitRate = "32Kbps";
                                                break;
                                            case 2:
                                                _station.BitRate = "48Kbps";
                                                break;
                                            case 3:
                                                _station.BitRate = "56Kbps";
                                                break;
                                            case 4:
                                                _station.BitRate = "64Kbps";
                                                break;
                                            case 5:
                                                _station.BitRate = "80Kbps";
                                                break;
                                            case 6:
                                                _station.BitRate = "96Kbps";
                                                break;
                                            case 7:
                                                _station.BitRate = "112Kbps";
                                                break;
                                            case 8:
                                                _station.BitRate = "128Kbps";
                                                break;
                                            case 9:
                                                _station.BitRate = "160Kbps";
                                                break;
                                            case 10:
                                                _station.BitRate = "192Kbps";
                                                break;
                                            case 11:
                                                _station.BitRate = "224Kbps";
                                                break;
                                            case 12:
                                                _station.BitRate = "256Kbps";
                                                break;
                                            case 13:
                                                _station.BitRate = "320Kbps";
                                                break;
                                            case 14:
                                                _station.BitRate = "384Kbps";
                                                break;
                                            default:
                                                _station.BitRate = "";
                                                break;
                                        }

                                        // Bit 1 of the second byte set means mono.
                                        _station.Audiomode = (data[1] & 0x2) == 0x2 ? AudioMode.Mono : AudioMode.Stereo;

                                        break;

                                    case 8:     // RF signal strength
                                        var rssi = data[0];
                                        // Lower readings give higher SignalQuality: 0-10 gives 5,
                                        // 11-20 gives 4, and so on down to 0 for 51 and above. A
                                        // reading of 25 gives 3.
                                        if (rssi < 11) _station.SignalQuality = 5;
                                        else if (rssi < 21) _station.SignalQuality = 4;
                                        else if (rssi < 31) _station.SignalQuality = 3;
                                        else if (rssi < 41) _station.SignalQuality = 2;
                                        else if (rssi < 51) _station.SignalQuality = 1;
                                        else _station.SignalQuality = 0;
                                        break;

                                    case 10:    // Calendar time
                                        if (BitConverter.IsLittleEndian)
                                            Array.Reverse(data, 4, 2);
                                        // Payload: minute, hour, day, month, then a two-byte year
                                        // sent most significant byte first, hence the reversal on
                                        // little-endian hosts. An out-of-range field makes
                                        // DateTime throw, and the catch logs it.
                                        var dt = new DateTime(BitConverter.ToInt16(data, 4), data[3], data[2], data[1], data[0], 0);
                                        _dateTime = dt.ToString();
                                        Dump("DateTime=" + _dateTime);
                                        break;

                                    // Service-info reply to DABInfo(0). It uses the same 136-byte
                                    // layout as the preview reply but fills the current station.
                                    case 136:   // Service info
                                        _station.Band = RadioBand.DAB;
                                        _station.StationName = ArrayToString(data, 0, 16).Trim();
                                        _station.ShortStationName = ArrayToString(data, 16, 8).Trim();
                                        _station.Multiplex = ArrayToString(data, 29, 16).Trim();
                                        _station.FmFrequency = ArrayToString(data, 68, 16).Trim();
                                        _station.Genre = ArrayToString(data, 83, 16).Trim();
                                        Array.Copy(data, 99, _station.RawDabTuningInfo, 0, 30);
                                        break;

                                    default:
                                        break;
                                }

                                break;
                            case ModuleSystems.FMTuner:
                                switch (msgDataLen)
                                {
                                    // Reply to a goto-frequency command. It confirms the tuned
                                    // frequency and clears the scanning state.
                                    case 10:    // Goto frequency
                                        _band = RadioBand.FM;
                                        _station.Audiomode = AudioMode.Stereo;
                                        GetFMFreq(data, 0);
                                        _station.Tuning = TuningStatus.Tuned;
                                        RaiseFmTuneEvent(_station);
                                        _isScanning = false;
                                        break;
                                    case 14:    // Rx status
                                        // Here bit 1 of byte 5 means stereo, the opposite sense of
                                        // the DAB ensemble bit.
                                        _station.Audiomode = (data[5] & 2) == 2 ? AudioMode.Stereo : AudioMode.Mono;

                                        // Bytes 6 and 7 form a big-endian level, capped at 1535
                                        // and scaled to 0-100. For example 768 gives 76800 / 1535
                                        // = 50.
                                        int sig = data[6] * 0x100 + data[7];
                                        if (sig > 1535) sig = 1535;
                                        _station.SignalQuality = sig * 100 / 1535;   // 1535 seems to be the max the radio can go to....
                                        break;

                                    default:
                                        break;
                                }

                                break;
                            case ModuleSystems.DABTune:
                                break;
                            default:
                                break;
                        }

                        break;

                    case 0x81:
                        {
                            Dump("PM_DABScanUpdate");
                            // Scan progress. Bytes 2 and 3 form a big-endian counter, and progress
                            // = (counter - 10933) * 100 / 4017 in integer math; a counter of 12941
                            // gives 2008 * 100 / 4017 = 49. Byte 7 adds to the station count, and
                            // the multiplex name starts at byte 9, empty when byte 9 is 0.
                            int counter = data[2] * 0x100 + data[3];
                            counter -= 10933;
                            int progress = counter * 100 / 4017;
                            _dabScanStationsFound += data[7];        // SEQUENCE_STATIONS_COUNT

                            if (data[9] == 0)
                            {
                                _newStation.Multiplex = "";
                            }
                            else
                            {
                                _newStation.Multiplex = ArrayToString(data, 9, 16).Trim();
                            }

                            // Reports the running station total, not the count from this update
                            // alone.
                            RaiseDabScanEvent(progress, _dabScanStationsFound, _newStation.Multiplex);

                            // Only logged when the scan ends.
                            _dabTransponders++;

                            // When the counter 1 is at 58 the scan is done
                            if (data[2] == 58)
                            {
                                _isScanning = false;
                                // Ending the frequency scan arms the collection walk. The walk
                                // begins when a tune update reaches DABStationSearchAndStore
                                // through RaiseDabTuneEvent.
                                _isStationScanning = true;

                                Dump("Finished scanning by checking received radio packet. DABTransponders= " + _dabTransponders);
                                _dabChannelsFoundProgress = 0;
                            }

                            break;
                        }

                    case 0x82:
                        // We should get an exception from firmware telling us when their string is empty..
                        // But it does happen, so we ignore it...
                        if (message[10] == 0)                     // True when text update is blank: data[2], the length, is 0
                        {
                            Dump("PM_TextUpdate - Radio text update ignored - blank.");
                            return;
                        }

                        Dump("PM_TextUpdate - Radio text update.");
                        DumpBuffer(data, 0, data[2], false);
                        // data[2] is the text length, and the text starts at data[3].
                        _station.RdsText = ArrayToString(data, 3, data[2]).Trim();

                        break;

                    case 0x84:
                        {
                            Dump("PM_DABTuneUpdate");

                            // The tune update payload starts with a status byte, so each field
                            // sits one byte later than in the 136-byte records: name from 1, short
                            // name 17, multiplex 30, frequency field 69, genre 84, tuning info
                            // 100.
                            _station.Band = RadioBand.DAB;
                            _station.StationName = ArrayToString(data, 1, 16).Trim();
                            _station.ShortStationName = ArrayToString(data, 17, 8).Trim();
                            _station.Multiplex = ArrayToString(data, 30, 16).Trim();
                            _station.FmFrequency = ArrayToString(data, 69, 16).Trim();
                            _station.Genre = ArrayToString(data, 84, 16).Trim();
                            Array.Copy(data, 100, _station.RawDabTuningInfo, 0, 30);

                            // Statuses 1 and 2, and any value not listed, only log and leave
                            // Tuning as it was.
                            switch (data[0])                                                                // Tune Status
                            {
                                case 0x00:
                                    _station.Tuning = TuningStatus.Tuning;
                                    Dump("  - Tuning.");
                                    break;
                                case 0x01:
                                    Dump(" - Signal ???");
                                    break;
                                case 0x02:
                                    Dump(" - Searching...");
                                    break;
                                case 0x04:
                                    _station.Tuning = TuningStatus.Tuned;
                                    Dump("  - Tuned.");
                                    break;
                                case 0x05:
                                    _station.Tuning = TuningStatus.NoService;
                                    Dump("  - No Service.");
                                    break;
                            }

                            RaiseDabTuneEvent(_station);

                            // Once tuned, the driver asks for bit rate, mode and signal strength
                            // without waiting for the next poll.
                            if (_station.Tuning == TuningStatus.Tuned)
                            {
                                SendCommandToModule(ModuleSystems.DABStatus, ModuleCommands.DABStatus_EnsembleStatus);    // Grab ARI & Bitrate
                                SendCommandToModule(ModuleSystems.DABStatus, ModuleCommands.DABStatus_RFSignalStrength);  // Grab RSSI
                            }
                        }

                        break;

                    case 0x86:
                        {
                            Dump("PM_FMScanUpdate - FM scan update.");
                            // The frequency follows a leading flags byte.
                            GetFMFreq(data, 1);

                            if ((data[0] & 0x02) == 0x02) // on a station
                            {
                                // Landing on a station ends the seek and resumes polling;
                                // otherwise polling stays off while the frequency moves.
                                _isScanning = false;
                                _timerPolling.Enabled = true;
                                _station.Tuning = TuningStatus.Tuned;
                                RaiseFmTuneEvent(_station);
                            }
                            else
                            {
                                _isScanning = true;
                                _timerPolling.Enabled = false;
                                _station.Tuning = TuningStatus.Tuning;
                                // Scan events are raised only when Freq is a whole multiple of
                                // 100, so not every step is reported.
                                if (_station.Freq / 100.0 % 1 == 0)
                                    RaiseFmScanEvent(_isScanning, _station.FmFrequency);
                            }

                            break;
                        }

                    case 0x96:
                        {
                            Dump("PM_FMNameUpdate - FM station name update.");
                            // The name is eight bytes starting after one leading byte.
                            _station.StationName = ArrayToString(data, 1, 8).Trim();

                            break;
                        }

                    default:
                        Dump("Unhandled message");
                        break;
                }
            }
            catch (Exception ex)
            {
                // Parsing exceptions are logged, and the finally block still runs.
                Dump(ex.Message + ex.StackTrace);
            }
            finally
            {
                // Runs for every message, including errors and ignored ones, so a partly filled
                // _station still reaches subscribers.
                CheckForChange();

                // Send the next message in the queue if no new message available
                // Dequeue and resend happen under _queueLock, as this runs on the serial receive
                // thread while public methods may enqueue from other threads.
                lock (_queueLock)
                {
                    // Only a message echoing the id of the last written frame removes the head and
                    // sends the next. Any other message, including a late reply to a frame that
                    // has since been resent, leaves the head in place.
                    if (sequenceId == _sequenceId)
                    {
                        if (_queue.Count > 0) _queue.Dequeue();
                        if (_queue.Count > 0) SendQueuedItemToModule();
                    }
                }
            }
        }

        public bool IsDebugging { get { return _isDebugging; }  set { _isDebugging = value; } }

        /// <summary>
        /// While this is true the polling timer keeps running but sends nothing.
        /// </summary>
        public bool PollInhibit { get { return _pollInhibit; } set { _pollInhibit = value; } }

        private void _TimerPolling_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Can't poll while we're in the middle of a command...
            if (_pollInhibit || _queue.Count != 0) return;
            // Status is requested only when no command is queued, so polls never interleave with
            // user commands.
            PollRadioStatus();
        }

        private void _TimerCommTimeout_Elapsed(object sender, ElapsedEventArgs e)
        {
            // One hit, then no more...
            _timerCommTimeout.Enabled = false;

            // During startup a timeout means no startup message came within 5 s. The driver
            // reports the module missing and stays in the waiting state.
            if (_waitingForAtr)
            {
                RaiseRadioNotFoundEvent();
                return;
            }

            // Resend once, then drop the command, then clear the queue
            _errorCount++;

            lock (_queueLock)
            {
                // The first timeout in a row resends the head with a new id, the second drops it
                // and sends the next, and the third clears the queue. A reply in between resets
                // the count, so timeout, reply, timeout only ever resends. After a clear, the next
                // command is sent at once because the queue is empty again.
                if (_errorCount < 2)
                {
                    if (_queue.Count > 0) SendQueuedItemToModule();
                }
                else
                {
                    if (_errorCount == 2)
                    {
                        if (_queue.Count > 0) _queue.Dequeue();
                        if (_queue.Count > 0) SendQueuedItemToModule();
                    }
                    else
                    {
                        _queue.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Sends any command number, with no data, to the FM tuner module. The decimal is converted
        /// to the enum by truncation.
        /// </summary>
        public void TestCommand(decimal cmd)
        {
            SendCommandToModule(ModuleSystems.FMTuner, (ModuleCommands)cmd);
        }

        #region Properties

        public RadioState Power { get { return _power; } }

        public RadioBand Band { get { return _band; } }

        /// <summary>
        /// True only during module scans, not during the DAB station collection walk.
        /// </summary>
        public bool Scanning { get { return _isScanning; } }

        /// <summary>
        /// Returns the live station object, which the receive thread keeps updating.
        /// </summary>
        public Station CurrentStation { get { return _station; } }

        #endregion Properties



        #region Public Methods

        /// <summary>
        /// This needs to be called for the driver to start initialization.
        /// </summary>
        public int Open(string serialPortName)
        {
            // Returns 0 on success, -2 for an empty port name and -1 if the port does not open.
            // Exceptions in the closing and reset steps also give -1 without stopping the later
            // steps. Success only means the port opened and a reset was sent;
            // RadioInitializedEvent or RadioNotFoundEvent later reports whether the module is
            // there.
            int err = 0;

            Dump("Radio Init called");
            try
            {
                if (serialPortName == "") { return -2; }

                // Resets driver state, so a reopen starts from off and FM with an empty queue.
                _power = RadioState.RadioOff;
                _band = RadioBand.FM;
                _timerPolling.Enabled = false;
                _station.Clear();
                _queue.Clear();
                _Message.Clear();

                Dump("Radio Init on COM Port: " + serialPortName);
                // An already open port is flushed and closed, then given a second to settle before
                // it is reopened.
                if (_serialPort.IsOpen)
                {
                    _serialPort.DiscardOutBuffer();
                    _serialPort.DiscardInBuffer();
                    _serialPort.Close();
                    System.Threading.Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                Dump("Exception: " + ex.ToString() + " in RadioInit0");
                err = -1;
            }

            try
            {
                _serialPort.PortName = serialPortName;
                _serialPort.BaudRate = 115200;
                _serialPort.DataBits = 8;
                _serialPort.Parity = Parity.None;
                _serialPort.StopBits = StopBits.One;
                // DataReceived fires on every byte; the handler itself waits for whole 32-byte
                // chunks.
                _serialPort.ReceivedBytesThreshold = 1;

                _serialPort.Open();

                int i = 0;
                // Waits up to 40 × 25 ms = 1 s for the port to report open.
                while (_serialPort.IsOpen == false && i < 40)
                {
                    System.Threading.Thread.Sleep(25);
                    i++;
                }
                if (_serialPort.IsOpen == false)
                {
                    Dump("OpenSerialPort():  Could not open serial port");
                    return -1;
                }

            }
            catch (Exception ex)
            {
                Dump("Exception: " + ex.ToString() + " in RadioInit1");
                err = -1;
            }

            try
            {
                // The reset arms the 5-second startup wait that decides between the initialized
                // and not-found events.
                RadioReset();
            }
            catch (Exception ex)
            {
                Dump("Exception: " + ex.ToString() + " in RadioInit2");
                err = -1;
            }

            return err;
        }



        /// <summary>
        /// Collection of commands that need to be exectued before the driver or driver owner exits.
        /// </summary>
        public void Close()
        {
            // Stops polling and empties the queue first, so the power-off below, if sent, is the
            // only command and goes out at once.
            try
            {
                Dump("Close()");
                _timerPolling.Enabled = false;
                _station.Clear();
                _queue.Clear();
                _Message.Clear();     // In case we're in the middle of receiving a message

                if (_serialPort != null)
                {
                    // This blocks until the receive handler has read the whole packets that came in;
                    // a partial packet under 32 bytes is left, as the handler leaves it.
                    while (_serialPort.BytesToRead >= 32)
                    {
                        // Checks every 100 ms until fewer than 32 bytes are waiting.
                        System.Threading.Thread.Sleep(100);
                    }
                    if (_serialPort.IsOpen)    // Assume port is open and driver needs to be cleaned up
                    {
                        Dump("   Serial port open, close radio.");
                        if (_power == RadioState.RadioOn)
                        {
                            Dump("   Radio still on, send CMD_RadioOff.");
                            // Power-off is sent only when the module is on, and its event is not
                            // suppressed. The 200 ms pause below gives it time to be written and
                            // answered before the port closes.
                            CMD_RadioOff(false);
                        }


                        System.Threading.Thread.Sleep(200);

                        if (_serialPort.IsOpen)
                        {
                            Dump("   Serial port open, close port.");
                            _serialPort.Close();
                            System.Threading.Thread.Sleep(1000);
                        }
                    }
                    else
                    {
                        Dump("   Serial port already closed.");
                    }
                }
            }
            catch (Exception ex)
            {
                Dump("Close() Exception: " + ex.ToString());
            }
        }

        public void RadioOff()
        {
            // Does nothing unless the module has reported power on.
            if (_power == RadioState.RadioOn)
            {
                Dump("RadioOff()");
                CMD_RadioOff(false);
            }
        }

        public void RadioOn(RadioBand band)
        {
            // Stores the band before powering on. If the radio is already on, RadioOn sends
            // nothing and only the stored band changes.
            _band = band;
            RadioOn();
        }

        public void RadioOn()
        {
            // Needs the port opened by Open. The band comes from _band, set by RadioOn(band), by
            // Open, or by the last reply.
            if (!_serialPort.IsOpen)
            {
                Dump("RadioOn() failed because COM Port not set.");
                return;
            }

            if (_power == RadioState.RadioOff)
            {
                Dump("RadioOn()");

                _station.Clear();
                _isScanning = false;

                // Switch to correct band on command
                switch (_band)
                {
                    // FM power-on carries one data byte, 0x01; DAB power-on carries none.
                    case RadioBand.FM:
                        // Turn FM Radio On
                        SendCommandToModule(ModuleSystems.Power, ModuleCommands.PowerManager_FMON, new byte[] { 0x01 });
                        break;
                    case RadioBand.DAB:
                        // Turn DAB Radio On
                        SendCommandToModule(ModuleSystems.Power, ModuleCommands.PowerManager_DABON);
                        break;
                }
            }
        }

        public void PollRadioStatus()
        {
            // Sends nothing while the radio is off, during a scan, or while the polling timer is
            // disabled, so a direct call obeys the same states. DAB needs two requests and FM one.
            if (_power == RadioState.RadioOn && _isScanning == false && _timerPolling.Enabled)
                switch( Band )
                { 
                    case RadioBand.FM:
                        SendCommandToModule(ModuleSystems.FMTuner, ModuleCommands.FMTuner_RxStatus);
                        break;
                    case RadioBand.DAB:
                        SendCommandToModule(ModuleSystems.DABStatus, ModuleCommands.DABStatus_EnsembleStatus);       // Grab ARI & Bitrate
                        SendCommandToModule(ModuleSystems.DABStatus, ModuleCommands.DABStatus_RFSignalStrength);     // Grab RSSI
                        break;
                }
        }

        public void RadioDAB()
        {
            if (_power == RadioState.RadioOn)
            {
                Dump("RadioDAB()");
                // Band switch: power off without an off event, then DAB on. The queue sends the
                // second command only after the first is answered or times out.
                CMD_RadioOff(true);
                SendCommandToModule(ModuleSystems.Power, ModuleCommands.PowerManager_DABON);
            }
        }

        public void DABStationDown()
        {
            // Each preview request gets a 136-byte reply that fills _newStation and raises
            // DabStationPreviewEvent, or feeds the collection walk. All four navigation methods
            // need the radio on in DAB with no scan running.
            if (_power != RadioState.RadioOn || Band != RadioBand.DAB || _isScanning) return;

            // Next and previous carry one 0x00 data byte; first and last carry none.
            SendCommandToModule(ModuleSystems.DABStation, ModuleCommands.DABStation_PreviewPreviousService, new byte[] { 0x00 });
        }

        public void DABStationUp()
        {
            if (_power != RadioState.RadioOn || Band != RadioBand.DAB || _isScanning) return;

            SendCommandToModule(ModuleSystems.DABStation, ModuleCommands.DABStation_PreviewNextService, new byte[] { 0x00 });
        }

        public void DABStationFirst()
        {
            if (_power != RadioState.RadioOn || Band != RadioBand.DAB || _isScanning) return;

            SendCommandToModule(ModuleSystems.DABStation, ModuleCommands.DABStation_PreviewFirstService);
            Dump("DABStationFirst()");
        }

        public void DABStationLast()
        {
            if (_power != RadioState.RadioOn || Band != RadioBand.DAB || _isScanning) return;

            SendCommandToModule(ModuleSystems.DABStation, ModuleCommands.DABStation_PreviewLastService);
            Dump("DABStationLast()");
        }

        /// <summary>
        /// Scroll through all the channels on the radio and store them.
        /// </summary>
        public void DABStationSearchAndStore()
        {
            // Starts the collection walk only when no preview has been stored yet. It clears the
            // list and asks for the first service, and RaiseDabStationEvent stores that service's
            // reply.
            if (_dabChannelsFoundProgress == 0)
            {
                _stationList.Clear();
                Dump("DABStationSearchAndStore - scrolling through all channels in module and storing them.");
                DABStationFirst();
            }
            return;
        }

        public void DABTuneStation()
        {
            if (_power != RadioState.RadioOn || Band != RadioBand.DAB || _isScanning) return;

            Dump("DABTuneStation()");

            // Tunes to the last previewed station, sending its raw tuning info as the command
            // data.
            if (_newStation.IsValid)
            {
                string s = _newStation.Band == RadioBand.FM ? "<FM>" : "<DAB>";

                // Logs the first 12 bytes of the tuning info in hex.
                Dump("   RadioTune(): " + _newStation.StationName + " " + s + " FM Freq= " + _newStation.FmFrequency
                                    + " DAB RTI= "
                                    + _newStation.RawDabTuningInfo[0].ToString("X2")
                                    + _newStation.RawDabTuningInfo[1].ToString("X2")
                                    + _newStation.RawDabTuningInfo[2].ToString("X2")
                                    + _newStation.RawDabTuningInfo[3].ToString("X2")
                                    + _newStation.RawDabTuningInfo[4].ToString("X2")
                                    + _newStation.RawDabTuningInfo[5].ToString("X2")
                                    + _newStation.RawDabTuningInfo[6].ToString("X2")
                                    + _newStation.RawDabTuningInfo[7].ToString("X2")
                                    + _newStation.RawDabTuningInfo[8].ToString("X2")
                                    + _newStation.RawDabTuningInfo[9].ToString("X2")
                                    + _newStation.RawDabTuningInfo[10].ToString("X2")
                                    + _newStation.RawDabTuningInfo[11].ToString("X2")
                        );
                SendCommandToModule(ModuleSystems.DABTune, ModuleCommands.DABTune_Service, _newStation.RawDabTuningInfo);
            }
        }

        public void DABTuneDirectStation(Station station)
        {
            if (_power != RadioState.RadioOn || Band != RadioBand.DAB || _isScanning) return;

            Dump("DABTuneDirectStation()");
            // Same as DABTuneStation but for a station the caller supplies; an invalid station is
            // skipped without any message.
            if (station.IsValid)
            {
                SendCommandToModule(ModuleSystems.DABTune, ModuleCommands.DABTune_Service, station.RawDabTuningInfo);
            }
        }

        /// <summary>
        /// Tunes the radio to the selected station. Works for either DAB or FM
        /// </summary>
        /// <param name="station">Valid radio station class</param>
        public void RadioTune(Station station)
        {
            // A null station is logged and ignored. The station's tuning info is logged before any
            // state checks.
            if (station == null)
            {
                Dump("RadioTune(): ERROR Station is NULL");
                return;
            }

            string s = station.Band == RadioBand.FM ? "<FM>" : "<DAB>";
            Dump("   RadioTune(): " + station.StationName + " " + s + " FM Freq= " + station.FmFrequency
                                    + " DAB RTI= "
                                    + station.RawDabTuningInfo[0].ToString("X2")
                                    + station.RawDabTuningInfo[1].ToString("X2")
                                    + station.RawDabTuningInfo[2].ToString("X2")
                                    + station.RawDabTuningInfo[3].ToString("X2")
                                    + station.RawDabTuningInfo[4].ToString("X2")
                                    + station.RawDabTuningInfo[5].ToString("X2")
                                    + station.RawDabTuningInfo[6].ToString("X2")
                                    + station.RawDabTuningInfo[7].ToString("X2")
                                    + station.RawDabTuningInfo[8].ToString("X2")
                                    + station.RawDabTuningInfo[9].ToString("X2")
                                    + station.RawDabTuningInfo[10].ToString("X2")
                                    + station.RawDabTuningInfo[11].ToString("X2")
                        );
                
            s = Band == RadioBand.FM ? "FM" : "DAB";
            // Tuning happens only with the radio on and not scanning; otherwise the call does
            // nothing beyond logging.
            if (_power == RadioState.RadioOn && _isScanning == false)
            {
                // ...and tune it

                if ((station.Band == RadioBand.DAB) && station.IsValid)
                {

                    if (Band == RadioBand.FM)
                    {
                        Dump("  RadioTune() Radio is in the wrong band-> " + s);
                        RadioDAB();
                        // The band switch is queued, and then the calling thread sleeps 1.5 s so
                        // the power-on reply can update Band before the tune is queued. This
                        // blocks the caller.
                        System.Threading.Thread.Sleep(1500);    // Wait for command to process
                        s = Band == RadioBand.FM ? "FM" : "DAB";
                        Dump("  RadioTune() Radio is now in band -> " + s);
                    }

                    Dump(" RadioTune() DAB " + station.StationName);
                    // The tune command is queued behind any band-switch commands.
                    SendCommandToModule(ModuleSystems.DABTune, ModuleCommands.DABTune_Service, station.RawDabTuningInfo);
                }
                else if (station.Band == RadioBand.FM && station.IsValid)
                {
                    Dump("RadioTune() FM " + station.StationName + " frequency: " + station.FmFrequency.ToString());
                    if (Band == RadioBand.DAB)
                    {
                        RadioFM();
                        System.Threading.Thread.Sleep(1500);    // Wait for command to process
                    }
                    // FMTuneFreq checks the band again and returns without sending if the switch
                    // has not been answered within the wait.
                    FMTuneFreq(station.Freq);                   // Converts format of FMFreq to driver format
                }   
                else
                {
                    Dump("RadioTune() ** Station Not Valid **");
                }
            }
        }

        public void DABScan()
        {
            // Powers off without an event, then sends an init command. The scan then proceeds
            // through replies: a DAB-on reply whose first payload byte is 0 starts it, scan-start
            // and progress updates track it, and the final update begins station collection.
            if (_power != RadioState.RadioOn || _isScanning) return;

            Dump("DABScan()");
            CMD_RadioOff(true);
            SendCommandToModule(ModuleSystems.Power, ModuleCommands.PowerManager_Init);
        }

        public void DABInfo(int item)
        {
            if (_power != RadioState.RadioOn || Band != RadioBand.DAB || _isScanning) return;
            Dump("DABInfo(" + item.ToString() + ")");
            // 0 asks for service info, which is parsed into _station; 1 asks for ensemble info and
            // 2 for signal info. Any other value sends nothing.
            switch (item)
            {
                case 0:
                    SendCommandToModule(ModuleSystems.DABStatus, ModuleCommands.DABStatus_ServiceInfo);
                    break;

                case 1:
                    SendCommandToModule(ModuleSystems.DABStatus, ModuleCommands.DABStatus_EnsembleInfo);
                    break;
                case 2:
                    SendCommandToModule(ModuleSystems.DABStatus, ModuleCommands.DABStatus_SignalInfo);
                    break;
            }
        }

        public void RadioFM()
        {
            if (_power == RadioState.RadioOn)
            {
                Dump("RadioFM()");
                // Switches to FM: power off without an event, then FM on with data byte 0x01, the
                // same command RadioOn uses for FM.
                CMD_RadioOff(true);
                SendCommandToModule(ModuleSystems.Power, ModuleCommands.PowerManager_FMON, new byte[] { 0x01 });
            }
        }

        /// <summary>
        /// Auto opt - Receives mono or stereo
        /// </summary>
        public void FMAuto()
        {
            // Requires the radio on in FM; otherwise nothing is sent.
            if (_power != RadioState.RadioOn || Band != RadioBand.FM) return;
            SendCommandToModule(ModuleSystems.FMTuner, ModuleCommands.FMTuner_AutoStereo);
            Dump("FMAuto()");
        }

        /// <summary>
        /// Forces mono receiving
        /// </summary>
        public void FMMono()
        {
            if (_power != RadioState.RadioOn || Band != RadioBand.FM) return;
            SendCommandToModule(ModuleSystems.FMTuner, ModuleCommands.FMTuner_ForceMono);
            Dump("FMMono()");
        }

        /// <summary>
        /// Scan thru the FM channel list in the downward direction
        /// </summary>
        public void FMScanDown()
        {
            if (_power != RadioState.RadioOn || Band != RadioBand.FM) return;
            // Clears the station and reports that through CheckForChange, so the old name and text
            // disappear before the seek. Auto stereo is queued ahead of the scan command.
            _station.Clear();
            CheckForChange();
            SendCommandToModule(ModuleSystems.FMTuner, ModuleCommands.FMTuner_AutoStereo);
            SendCommandToModule(ModuleSystems.FMTuner, ModuleCommands.FMTuner_ScanDown);
            Dump("FMScanDown()");
        }

        /// <summary>
        /// Scan thru the FM channel list in the upward direction
        /// </summary>
        public void FMScanUp()
        {
            if (_power != RadioState.RadioOn || Band != RadioBand.FM) return;
            // Mirrors FMScanDown with the upward scan command.
            _station.Clear();
            CheckForChange();
            SendCommandToModule(ModuleSystems.FMTuner, ModuleCommands.FMTuner_AutoStereo);
            SendCommandToModule(ModuleSystems.FMTuner, ModuleCommands.FMTuner_ScanUp);
            Dump("FMScanUp()");
        }

        /// <summary>
        /// Stop a FM scan in progress
        /// </summary>
        public void FMScanStop()
        {
            // Acts only while a seek is running.
            if (_power != RadioState.RadioOn || Band != RadioBand.FM || _isScanning == false) return;

// Hack: Radio will not stop scan unless this is sent, eating more time...

            SendCommandToModule(ModuleSystems.FMTuner, ModuleCommands.FMTuner_AutoStereo);
            // The stop command carries one 0x00 data byte.
            SendCommandToModule(ModuleSystems.FMTuner, ModuleCommands.FMTuner_StopScan, new byte[] { 0x00 });
            Dump("FMScanStop()");
        }

        /// <summary>
        /// Tune to a specific FM frequency
        /// </summary>
        /// <param name="frequency"></param>
        public bool FMTuneFreq(int frequency)
        {
            Dump("FMTuneFreq()");
            // While off or outside FM it returns true without sending anything; it returns false
            // only for out-of-range frequencies.
            if (_power != RadioState.RadioOn || Band != RadioBand.FM) return true;

            // The accepted range is 87500 to 108000 inclusive, in the same thousandths GetFMFreq
            // reads.
            if (frequency > 108000) { Dump("   ERROR: Frequency too high: " + frequency); return false; }
            if (frequency < 87500) { Dump("   ERROR: Frequency too low: " + frequency); return false; }

            // Sent as four big-endian bytes, so 98500 becomes 00 01 80 C4.
            byte[] data = BitConverter.GetBytes(frequency);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(data);


            // Convert to the radio tuners frequency format and then to display format
            _station.Clear();
            // The display string is set at once, so 98500 shows as "98.50", and the goto reply
            // later confirms it.
            _station.FmFrequency = (frequency / 1000.0).ToString("##.00");

            // Reflect new frequency on the display.
            CheckForChange();

            SendCommandToModule(ModuleSystems.FMTuner, ModuleCommands.FMTuner_AutoStereo);
            SendCommandToModule(ModuleSystems.FMTuner, ModuleCommands.FMTuner_GotoFrequency, data);
            return true;
        }

        /// <summary>
        /// Tune the FM frequency up by one step
        /// </summary>
        public void FMTuneUp()
        {
            if (_power != RadioState.RadioOn || Band != RadioBand.FM) return;
            byte step = 1;

            // The step is 2 when CurrentStation.Freq is a whole multiple of 100, otherwise 1. It
            // is sent as the single data byte of the tune command.
            if ((CurrentStation.Freq / 100.0 % 1)== 0) step = 2;

            SendCommandToModule(ModuleSystems.FMTuner, ModuleCommands.FMTuner_Tune, new byte[] { step });
            Dump("FMTuneUp()");
        }

        /// <summary>
        /// Tune the FM frequency down one step
        /// </summary>
        public void FMTuneDown()
        {
            Dump("FMTuneDown()");
            if (_power != RadioState.RadioOn || Band != RadioBand.FM) return;
            byte step = 1;

            // Same step rule as FMTuneUp, sent with the downward tune command.
            if ((CurrentStation.Freq / 100.0 % 1)== 0) step = 2;

            SendCommandToModule(ModuleSystems.FMTuner, ModuleCommands.FMTuner_TuneDown, new byte[] { step });
        }

        #endregion Public Methods
    }
}
