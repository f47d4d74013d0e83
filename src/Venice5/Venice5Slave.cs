/*
 * Drives a radio module over a serial port using fixed 32-byte CRC-checked frames. It turns public
 * calls such as RadioOn, tuning and scanning into queued commands, and turns the module's replies
 * into station state and events. The head of one queue is the command in flight: it is written
 * when it becomes the head, and it leaves when a reply echoes its sequence id or after two
 * timeouts. Received frames are reassembled on the serial event thread and decoded by
 * ProcessMessage, which updates _station. CheckForChange then raises events for fields that differ
 * from _stationLast, and a polling timer requests status while a band is on.
 */
#define DEBUG
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Timers;
using System.Reflection;

namespace DABRadio.Venice5
{
  /// <summary>
  /// Replies are handled on the serial port's event thread and timer ticks on thread-pool threads.
  /// Queue access goes through _queueLock, while the station fields are written without a lock.
  /// </summary>
  public class Venice5Slave : IDabRadio
  {
    /// <summary>
    /// Command codes are unique only within one system: the same byte value appears under several
    /// groups. A value therefore means something only together with the ModuleSystems byte it is
    /// sent with.
    /// </summary>
    public enum ModuleCommands : byte
    {
      //Power
      RadioOff = 0x01,
      FMOn = 0xA1,
      DABOnClear = 0x80,
      DABOn = 0x81,

      //FMTuner
      FMScanUp = 0x01,
      FMScanDown = 0x02,
      FMTune = 0x03,
      FMStatus1 = 0x04,
      FMTuneUp = 0x05,
      FMTuneDown = 0x06,
      FMStatus2 = 0x07,
      FMMono = 0x08,
      FMAuto = 0x09,
      FMStatusFull = 0x0B, // FM Status (signal quality, stereo/mono)

      //DABScan
      DABScan = 0x0A,

      //DABStation
      DABScrollDown = 0x01,
      DABScrollUp = 0x02,
      DABLast = 0x03,
      DABFirst = 0x04,
      
      //DABTune 
      DABTune = 0x02,
      
      //DABStatus
      Station = 0x00,
      TimeDate = 0x01,
      DigitalSignal = 0x02,
      DABStatus3 = 0x03,
      DABStatus4 = 0x04,
      
    }
    /// <summary>
    /// System codes are written into byte 1 of every first frame. ProcessMessage switches on the
    /// same value when it comes back in byte 7 of a reply.
    /// </summary>
    public enum ModuleSystems : byte
    {
      Power = 0x02,
      DABScan = 0x03,
      DABStation = 0x04,
      DABTune = 0x05,
      DABStatus = 0x06,
      FMTuner = 0x0C,
    }


    private const bool IsDebuggingToEvent = false;
    private const bool IsDebugComs = false;

    /// <summary>
    /// Gates Dump and RaiseDisplayFaultEvent. It is false by default, so nothing is printed until
    /// IsDebugging is set.
    /// </summary>
    private bool _isDebugging = false;

    readonly SerialPort _serialPort;
    /// <summary>
    /// Pending commands. The head is the command already written to the port and awaiting a reply;
    /// the send, reply and timeout paths touch it under _queueLock.
    /// </summary>
    private readonly Queue<ModuleCommand> _queue;
    /// <summary>
    /// Reply timeout, armed after each write and disarmed when any reply is decoded. It is 1000 ms
    /// normally and 5000 ms while waiting for the ATR after a reset.
    /// </summary>
    private readonly System.Timers.Timer _timerCommTimeout;
    /// <summary>
    /// Accumulates multi-frame replies: the first frame keeps its type byte and later frames are
    /// added without it, until the last frame hands the joined array to ProcessMessage.
    /// </summary>
    private readonly List<byte> _message;
    /// <summary>
    /// Counts consecutive timeouts since the last decoded reply and selects the resend, drop or
    /// clear step in TimerCommTimeoutElapsed.
    /// </summary>
    private int _errorCount;
    
    private readonly object _queueLock = new object();

    /// <summary>
    /// Set by RadioReset and cleared when the ATR reply arrives. A timeout while it is set raises
    /// RadioNotFoundEvent instead of retrying.
    /// </summary>
    private bool _waitingForAtr;
    /// <summary>
    /// Sequence id of the last written frame, kept within 0x00–0x7F; starting at 0x7F makes the
    /// first send use 0x00. Every write, a resend included, takes the next id, so only a reply to
    /// the latest write advances the queue.
    /// </summary>
    private byte _sequenceId = 0x7F;

    /// <summary>
    /// Status poll timer. It is enabled only by band-on replies and by the end of an FM scan, and
    /// disabled by radio off, the ATR and FM scanning.
    /// </summary>
    private readonly System.Timers.Timer _TimerPolling;
    private bool _pollInhibit;

    private RadioState _power;
    public bool IsDebugging { get { return _isDebugging; } set { _isDebugging = value; } }
    /// <summary>
    /// While true, poll ticks queue nothing, which lets callers pause status traffic without
    /// touching the timer.
    /// </summary>
    public bool PollInhibit { get { return _pollInhibit; } set { _pollInhibit = value; } }
    
    private RadioBand _band;
    public RadioState Power { get { return _power; } }
    public RadioBand Band { get { return _band; } }

    /// <summary>
    /// _station holds the live state written by reply decoding. _stationLast holds the values last
    /// reported, so CheckForChange raises events only for differences.
    /// </summary>
    readonly Station _station = new Station();
    readonly Station _stationLast = new Station();
    /// <summary>
    /// Filled by the station walk that follows a DAB scan, and handed out by reference through
    /// StationList and DabStationsScannedEvent.
    /// </summary>
    readonly List<Station> _stationList;
    /// <summary>
    /// Scratch station filled from station-list replies and scan updates. DABTuneStation tunes to
    /// it, and the station walk stores clones of it.
    /// </summary>
    readonly Station _newStation = new Station();

    /// <summary>
    /// True while an FM or DAB scan runs. Most commands and polls refuse to act while it is set.
    /// </summary>
    private bool _isScanning = false;
    /// <summary>
    /// True from the end of a DAB scan until the walk that stores each found station has raised its
    /// list.
    /// </summary>
    private bool _isStationScanning;
    /// <summary>
    /// Running total of stations reported across DAB scan updates; as a byte it holds 0 to 255.
    /// </summary>
    private byte _dabScanStationsFound;
    /// <summary>
    /// Number of DAB scan update messages received; it is only logged.
    /// </summary>
    private int _dabTransponders;
    /// <summary>
    /// Stations stored so far in the walk. Zero means the walk has not begun, which lets
    /// DABStationSearchAndStore start it once.
    /// </summary>
    private int _dabChannelsFoundProgress;

    public bool Scanning { get { return _isScanning; } }
    public Station CurrentStation { get { return _station; } }
    public List<Station> StationList { get { return _stationList; } }

    /// <summary>
    /// Last date and time reported by the module, formatted with the current culture; it is only
    /// logged.
    /// </summary>
    private string _dateTime;

    #region Constructor/Destructor
    
    /// <summary>
    /// Creates the port without opening or configuring it; Open sets the name and line settings
    /// later. A failure here is only logged, and _serialPort then stays null.
    /// </summary>
    public Venice5Slave()
    {
      _queue = new Queue<ModuleCommand>();
      _message = new List<byte>();
      _stationList = new List<Station>();
      
      try
      {
        _serialPort = new SerialPort();
        _serialPort.DataReceived += SerialPortDataReceived;
      }
      catch (Exception e)
      {
        Dump("Exception Constructor Serial Set-up: " + e.Message);
      }

      // The poll interval is set only when a band-on reply arrives, and the timer stays disabled
      // until then.
      _TimerPolling = new System.Timers.Timer();
      _TimerPolling.Elapsed += TimerPollingElapsed;

      // Starts disabled at 1000 ms; each write arms it.
      _timerCommTimeout = new System.Timers.Timer(1000) { Enabled = false };
      _timerCommTimeout.Elapsed += TimerCommTimeoutElapsed;
    }

    /// <summary>
    /// Detaches the handlers and disposes both timers and the port. Sending the off command is left
    /// to Close.
    /// </summary>
    ~Venice5Slave()
    {
      _timerCommTimeout.Elapsed -= TimerCommTimeoutElapsed;
      _timerCommTimeout.Dispose();

      _TimerPolling.Elapsed -= TimerPollingElapsed;
      _TimerPolling.Dispose();

      _serialPort.DataReceived -= SerialPortDataReceived;
      _serialPort.Dispose();
    }
    
    #endregion

    #region Static String & CLR Event Log Manipulation

    /// <summary>
    /// Decodes Length bytes from SourceIndex as ASCII, so bytes above 127 come out as '?'. A range
    /// past the array end throws, and ProcessMessage's catch logs that.
    /// </summary>
    private static string ArrayToString(byte[] SourceArray, byte SourceIndex, byte Length)
    {
      System.Text.ASCIIEncoding asciiSource = new System.Text.ASCIIEncoding();
      return (asciiSource.GetString(SourceArray, SourceIndex, Length));
    }

    #endregion

    #region Support Functions
    /// <summary>
    /// Computes a 16-bit CRC over bytes 0–29 only, so the CRC bytes at 30–31 never feed in, and the
    /// buffer must hold at least 30 bytes. Each byte is XORed into the high byte and shifted out
    /// bit by bit, with polynomial 0x1021 applied whenever the top bit is set. The register starts
    /// at 0xFFFF and is inverted at the end, and both send and receive place or read the result
    /// high byte first.
    /// </summary>
    private static ushort BufferCRC(byte[] Buffer)
    {
      ushort wCRCWord = 0xffff;
      int i = 0;
      do
      {
        ushort c = Buffer[i];
        wCRCWord = (ushort)(wCRCWord ^ (c << 8));
        int Indx = 0;
        do
        {
          if ((wCRCWord & 0x8000) == 0x8000)
          {
            wCRCWord = (ushort)((wCRCWord << 1) ^ 0x1021);
          }
          else
          {
            wCRCWord = (ushort)(wCRCWord << 1);
          }
          Indx++;
        } while (Indx <= 7);
        i++;
      } while (i <= 29);

      return ((ushort)(wCRCWord ^ 0xffff));
    }
    /// <summary>
    /// Reads four bytes at startIndex as a big-endian integer, swapping them on little-endian
    /// hosts, and stores the value divided by 1000 as two-decimal text. For example, 00 01 80 C4 is
    /// 98500, which gives "98.50". It also marks the station as FM; callers raise any events
    /// themselves.
    /// </summary>
    private void GetFmFreq(byte[] message, int startIndex)
    {
      byte[] frequency = new byte[4];
      Array.Copy(message, startIndex, frequency, 0, 4);

      if (BitConverter.IsLittleEndian)
        Array.Reverse(frequency);

      double tmpFreq = BitConverter.ToInt32(frequency, 0);

      _station.Band = RadioBand.FM;
      _station.FmFrequency = (tmpFreq / 1000).ToString("##.00");
    }
    #endregion

    #region General Information Functions

    /// <summary>
    /// Returns the version of the assembly holding this class, not anything read from the module.
    /// </summary>
    public string Version()
    {
      Assembly assembly = Assembly.GetExecutingAssembly();
      return assembly.GetName().Version.ToString();
    }

    #endregion

    #region Debugging Functions
    /// <summary>
    /// Prints only when IsDebugging is true. Debug.Print calls are compiled in only when DEBUG is
    /// defined, which the #define at the top of the file ensures.
    /// </summary>
    private void Dump(string msg)
    {
      if (_isDebugging)
        Debug.Print("Venice5-DirectDebug->" + msg);
    }

    /// <summary>
    /// Logs the bytes as two lines, hex values then characters; anything outside printable ASCII
    /// 32–126 is shown as a dot. The prefix tells host frames from radio frames.
    /// </summary>
    private void DumpBuffer(byte[] buff, int start, int length, bool sending)
    {
      string sString = "";
      string sTxRx = (sending == true) ? "Host  -> " : "Radio -> ";
      int max = start + length - 1;

      Dump("");
      sString = sTxRx;
      for (int i = start; i <= max; i++)
      {
        sString += buff[i].ToString("X2") + " ";
      }
      Dump(sString);

      sString = sTxRx;
      for (int i = start; i <= max; i++)
      {
        if (buff[i] >= 32 && buff[i] <= 126)
          sString += (Encoding.GetEncoding(28591).GetChars(new byte[] { buff[i] })[0]).ToString() + "  ";
        else
          sString += ".  ";
      }
      Dump(sString);
    }
    #endregion

    #region Operational Commands to Radio

    private void CMD_DABScan_1()
    {
    }
    private void CMD_DABScan_2()
    {
    }

    /// <summary>
    /// Set when a power-off is part of a band switch or a DAB scan, so the off reply raises no
    /// power event. It is cleared only after the following band-on reply has already called
    /// RaiseRadioPowerEvent, so that On event is skipped as well.
    /// </summary>
    private volatile bool _supressPowerOffEvent = false; 
    /// <summary>
    /// Stops polling before queueing the off command so no status request is queued behind it. The
    /// power state changes only when the length-4 reply arrives.
    /// </summary>
    private void CmdRadioOff(bool supressEvent)
    {
      _TimerPolling.Enabled = false;
      _supressPowerOffEvent = supressEvent;
      SendCommandToModule(ModuleSystems.Power, ModuleCommands.RadioOff);
      Dump("CMD_RadioOff sent");
    }
    #endregion

    #region TX Message Queuing
    /// <summary>
    /// Pulses DTR high for 200 ms and waits 500 ms, then discards anything buffered in either
    /// direction so stale bytes are not read as a frame. The 5000 ms timeout armed first raises
    /// RadioNotFoundEvent if no ATR reply arrives; the command queue is left as it is.
    /// </summary>
    private void RadioReset()
    {
      _waitingForAtr = true;
      _timerCommTimeout.Interval = 5000;
      _timerCommTimeout.Enabled = true;

      _serialPort.DtrEnable = true;
      Thread.Sleep(200);
      _serialPort.DtrEnable = false;
      Thread.Sleep(500);

      _serialPort.DiscardOutBuffer();
      _serialPort.DiscardInBuffer();
    }

    /// <summary>
    /// Queues a command with no data bytes, so its length field becomes 1.
    /// </summary>
    private void SendCommandToModule(ModuleSystems system, ModuleCommands command)
    {
      SendCommandToModule(system, command, new byte[0]);
    }

    /// <summary>
    /// Adds the command and writes it at once only if the queue was empty; otherwise another
    /// command is in flight, and the reply or timeout path writes the next one. Example: a DAB-on
    /// reply queues a scan while DABOn is still the head, so the count becomes 2 and the scan is
    /// written after the finally block dequeues DABOn.
    /// </summary>
    private void SendCommandToModule(ModuleSystems system, ModuleCommands command, params byte[] data)
    {
      lock (_queueLock)
      {
        _queue.Enqueue(new ModuleCommand(system, command, data));
        if (_queue.Count == 1)
          SendQueuedItemToModule();
      }
    }

    /// <summary>
    /// Writes the queue head without removing it, so a resend after a timeout writes the same
    /// command again. First-frame layout: byte 0 frame type, 1 system, 2 sequence id, 3 length
    /// (command byte plus data), 4 command, 5–29 up to 25 data bytes, 30–31 CRC high then low.
    /// Example: FMTune with four frequency bytes has length 5 and fills bytes 5–8. The lock is
    /// re-entrant, so callers that already hold it do not block here.
    /// </summary>
    private void SendQueuedItemToModule()
    {
      ModuleCommand moduleCommand;
      var txData = new byte[32];
      int dataIndex = 0;

      lock (_queueLock)
      {
        if (_queue.Count > 0)
        {
          moduleCommand = _queue.Peek();

          // Length counts the command byte. Up to 24 data bytes give at most 25 and fit one frame;
          // 25 or more switch to frame type 0x01 and continuation frames.
          int dataLen = 1 + moduleCommand.Data.Length;
          if (_sequenceId == 0x7F)
            _sequenceId = 0x00;
          else
            _sequenceId++;

          var firstMsgType = (byte)((dataLen > 25) ? 0x01 : 0x00);
          txData[0] = firstMsgType;
          txData[1] = moduleCommand.System;
          txData[2] = _sequenceId;
          txData[3] = (byte)dataLen;
          txData[4] = moduleCommand.Command;
          Array.Copy(moduleCommand.Data, dataIndex, txData, 5, (dataLen>25)?25:dataLen-1);

          // CRC
          ushort myCrc = BufferCRC(txData);
          txData[30] = (byte)((myCrc >> 8) & 0xFF);
          txData[31] = (byte)(myCrc & 0xFF);

          _serialPort.Write(txData, 0, 32);
          // The first frame carried 25 data bytes; each continuation frame carries the next 25
          // from byte 1 onward.
          if (dataLen > 25)
          {
            dataLen -= 25;
            dataIndex += 25;
            // Continuation frames after a first frame of type 0x01 carry type 0x03 in byte 0.
            byte nextMsgType = 0;
            switch (firstMsgType)
            {
              case 1:
                nextMsgType = 3;
                break;
              case 0x15:
                nextMsgType = 0x16;
                break;
              default:
                nextMsgType = firstMsgType;
                break;
            }

            while (dataLen > 0)
            {
              // clear just to zero out unused bytes.  Not required.
              Array.Clear(txData, 0, 32);
              // A continuation frame holds only its type in byte 0, data in bytes 1–25 and the
              // CRC; the header fields are not repeated. Example: 30 tuning bytes give length 31,
              // so 25 go in the first frame and the last 5 in one continuation frame, because the
              // copy subtracts 1 for the command byte counted in length.
              txData[0] = nextMsgType;
              Array.Copy(moduleCommand.Data, dataIndex, txData, 1, (dataLen > 25) ? 25 : dataLen - 1);

              // CRC
              myCrc = BufferCRC(txData);
              txData[30] = (byte)((myCrc >> 8) & 0xFF);
              txData[31] = (byte)(myCrc & 0xFF);

              _serialPort.Write(txData, 0, 32);
              dataLen -= 25;
              dataIndex += 25;
            }
          }      
          // Armed after the last frame. A decoded reply disarms it; otherwise
          // TimerCommTimeoutElapsed resends or drops this command.
          _timerCommTimeout.Enabled = true;
        }
      }
    }
    
    #endregion
    
    #region RX Message Processing

    /// <summary>
    /// Runs on the serial port's event thread, possibly once per arriving byte since the threshold
    /// is 1. It consumes only whole 32-byte frames and leaves a shorter remainder for a later
    /// event. Frame types in byte 0 are 0x10/0x20 for complete, 0x11/0x21 first, 0x12/0x22 middle
    /// and 0x13/0x23 last.
    /// </summary>
    private void SerialPortDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
      if (_serialPort == null)
        return;

      try
      {
        // check to make sure a full 32 byte message has arrived.
        // WARNING: 20130103 there is a bug in radio firmware that can send and incomplete
        // message or a message may be read before it is completely written to SerialPortBuffer.
        // That will result in a CRC error. Because of the fuzzy timing issues with RX polling, there
        // is an extra check in ProcessMessage to see if the sequenceId returned by the radio matches the
        // sequenceId used to send a message.
        while (_serialPort.IsOpen && ((_serialPort.BytesToRead >= 32)))
        {
          byte[] message = new byte[32];
          _serialPort.Read(message, 0, message.Length);

          //Check CRC
          if (BufferCRC(message) != ((((ushort)(message[30])) << 8) + message[31]))
          {
            Dump("_SerialPort_DataReceived: CRC Failed");
            Dump("Radio CRC: " + ((((ushort)(message[30])) << 8) + message[31]) + " Calc CRC: " + BufferCRC(message));
            // A CRC failure resets the module. RadioReset also empties the input buffer, so the
            // while condition then finds nothing left to read.
            RadioReset();
            continue;
          }
          // Drops the two CRC bytes, leaving 30.
          Array.Resize(ref message, message.Length - 2);

          // Is this a first, a continuation, or a last message?
          // Continue reading until an entire message has been constructed.
          switch (message[0])
          {
            // A complete reply is decoded directly. Clearing _message afterwards also discards any
            // multi-frame reply still being assembled.
            case 0x10:
            case 0x20:
              ProcessMessage(message);
              _message.Clear();
              break;
            // A first frame keeps its type byte so offsets in the joined array match a
            // single-frame reply: 30 bytes come from this frame and 29 from each later one.
            case 0x11:
            case 0x21:
              _message.AddRange(message);
              break;
            case 0x12:
            case 0x22:
              // Middle and last frames shift out their type byte before they are appended.
              Array.Copy(message, 1, message, 0, message.Length - 1);
              Array.Resize(ref message, message.Length - 1);
              _message.AddRange(message);
              break;
            case 0x13:
            case 0x23:
              Array.Copy(message, 1, message, 0, message.Length - 1);
              Array.Resize(ref message, message.Length - 1);
              _message.AddRange(message);
              ProcessMessage(_message.ToArray());
              _message.Clear();
              break;
            default:
              Dump("Unknown command byte received from the Radio: " + message[0]);
              break;
          }
        }
      }
      catch (Exception ex)
      {
        Dump("_SerialPort_DataReceived Exception: " + ex.ToString());
      }
    }

    /// <summary>
    /// Compares each reported field of _station with _stationLast, copies changed values across and
    /// raises up to three events. A change in audio mode, bit rate or signal quality raises one
    /// status event; name and radio text each raise their own. It runs after every decoded reply
    /// and after the local clears in the FM tune and scan calls.
    /// </summary>
    private void CheckForChange()
    {
      bool anythingChanged = false;
      bool nameChanged = false;
      bool rdsChanged = false;
      
      if (_station.Audiomode != _stationLast.Audiomode)
      {
        _stationLast.Audiomode = _station.Audiomode;
        anythingChanged = true;
      }
      if (_station.BitRate != _stationLast.BitRate)
      {
        _stationLast.BitRate = _station.BitRate;
        anythingChanged = true;
      }      
      if (_station.SignalQuality != _stationLast.SignalQuality)
      {
        _stationLast.SignalQuality = _station.SignalQuality;
        anythingChanged = true;
      }      
      if (_station.StationName != _stationLast.StationName)
      {
        _stationLast.StationName = _station.StationName;
        nameChanged = true;
      }
      if (_station.RdsText != _stationLast.RdsText)
      {
        _stationLast.RdsText = _station.RdsText;
        rdsChanged = true;
      }
      
      if (anythingChanged)
        RaiseRadioStatusEvent(_band, _station.Audiomode, _station.BitRate, _station.SignalQuality);
      // The name event carries the FM frequency text for FM. For DAB it carries the multiplex, a
      // space and the FmFrequency field.
      if (nameChanged)
        if (_band == RadioBand.FM)
          RaiseNameEvent(_station.StationName, _station.FmFrequency);
        else
          RaiseNameEvent(_station.StationName, _station.Multiplex + " " + _station.FmFrequency);
      if (rdsChanged)
        RaiseRadioTextEvent(_station.RdsText);
    }

    /// <summary>
    /// Decodes one reply: byte 1 message kind, 2 echoed sequence id, 3 length, 4 response code, 5
    /// module, 6 command, 7 system (held in param), then length − 4 data bytes from byte 8. If the
    /// length is under 4 or runs past the array, the copy throws into the catch. Only response code
    /// 0 updates state. The finally block always runs CheckForChange and advances the queue when
    /// the echoed id equals the last written one.
    /// </summary>
    private void ProcessMessage(byte[] message)
    {
      int txSequenceId = -1;

      try
      {
        // Any decoded reply, whether answering a command or not, clears the timeout count and
        // stops the reply timer.
        _errorCount = 0;
        _timerCommTimeout.Enabled = false;
        
        int ackSequenceId = message[1];
        txSequenceId = message[2];
        int length = message[3];
        int responseCode = message[4];
        int module = message[5];
        int command = message[6];
        int param = message[7];

        // Example: length 0x0A gives 6 data bytes, taken from message bytes 8–13.
        byte[] data = new byte[length - 4];
        Array.Copy(message, 8, data, 0, length - 4);

        // Code 1 from module 0x03 is logged as no digital signal; otherwise codes 1 and 2 only
        // dump the frame. Nothing below runs for a non-zero code.
        switch (responseCode)
        {
          case 1:
            if (module == 0x03)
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
        
        if (responseCode==0)
        {
          switch (ackSequenceId)
          {
            // The ATR after a reset restores the 1000 ms timeout and clears scan and poll state.
            // The power state and the queue are left unchanged.
            case 0x8A: // ATR 8080->138
              Dump("PM_RadioATRUpdate - ATR received");
              RaiseRadioInitializedEvent();
              _waitingForAtr = false;
              _timerCommTimeout.Interval = 1000;
              _station.Clear();
              _isScanning = false;
              _TimerPolling.Enabled = false;
              break;
            // Kind 0x80 is a direct command reply. The system byte picks the decoder, and the
            // length picks the command within it.
            case 0x80:
              switch ((ModuleSystems)param)
              {
                case ModuleSystems.Power:

                  // Power replies are told apart by length: 4 means radio off, 0x0A means FM on
                  // with a frequency in data 0–3, and 5 means DAB on with one status byte.
                  switch (length)
                  {
                      // Radio OFF
                    case 4:
                      _power = RadioState.RadioOff;
                      RaiseRadioPowerEvent(_power);
                      _station.Clear();
                      _isScanning = false;
                      _TimerPolling.Enabled = false;
                      break;
                    // FMOn
                    case 0xA:
                      _power = RadioState.RadioOn;
                      RaiseRadioPowerEvent(_power);
                      _supressPowerOffEvent = false;
                      _band = RadioBand.FM;
                      RaiseRadioBandEvent(_band);

                      _station.Clear();
                      GetFmFreq(data, 0);
                      RaiseFmTuneEvent(_station);

                      // Polling at 1 s begins only once a band is on.
                      _TimerPolling.Interval = 1000;
                      _TimerPolling.Enabled = true;
                      _isScanning = false;
                      break;
                    // DAB On
                    case 5:
                      _power = RadioState.RadioOn;
                      RaiseRadioPowerEvent(_power);
                      _supressPowerOffEvent = false;
                      _band = RadioBand.DAB;
                      RaiseRadioBandEvent(_band);
                      _station.Clear();

                      _TimerPolling.Interval = 1000;
                      _TimerPolling.Enabled = true;
                      _isScanning = false;

                      // A zero status byte queues a DAB scan. The scan is written after the
                      // finally block dequeues the current head.
                      if (data[0] == 0)
                        SendCommandToModule(ModuleSystems.DABScan, ModuleCommands.DABScan);
                      break;
                  }

                  break;
                case ModuleSystems.DABScan:

                  switch (length)
                  {
                    // A scan acknowledgement resets the running totals before the kind 0x81
                    // updates add to them.
                    case 0x04:
                      _isScanning = true;
                      _dabScanStationsFound = 0;
                      _dabTransponders = 0;
                      break;
                  }
                  break;
                case ModuleSystems.DABStation:

                  switch (length)
                  {
                    // DAB_A1
                    case 0x88:
                      // Station-list reply with 132 data bytes: name 0–15, short name 16–23,
                      // multiplex 29–44, FmFrequency text 68–83, genre 83–98, and 30 tuning bytes
                      // from 99 kept for tuning later.
                      _newStation.Band = RadioBand.DAB;
                      _newStation.StationName = ArrayToString(data, 0, 16).Trim();
                      _newStation.ShortStationName = ArrayToString(data, 16, 8).Trim();
                      _newStation.Multiplex = ArrayToString(data, 29, 16).Trim();
                      _newStation.FmFrequency = ArrayToString(data, 68, 16).Trim();
                      _newStation.Genre = ArrayToString(data, 83, 16).Trim();

                      Array.Copy(data, 99, _newStation.RawDabTuningInfo, 0, 30);
                      RaiseDabStationEvent(_newStation);
                      break;
                  }

                  break;
                case ModuleSystems.DABStatus:
                  switch (length)
                  {
                    //  DABStatus3
                    case 0x06:
                      // The low four bits select the bit rate, from 0x01 for 32 kbps up to 0x0E
                      // for 384 kbps. Values 0 and 0x0F give an empty string.
                      int rate = data[0] & 0x0F;
                      switch (rate)
                      {
                        case 0x01:
                          _station.BitRate = "32Kbps";
                          break;
                        case 0x02:
                          _station.BitRate = "48Kbps";
                          break;
                        case 0x03:
                          _station.BitRate = "56Kbps";
                          break;
                        case 0x04:
                          _station.BitRate = "64Kbps";
                          break;
                        case 0x05:
                          _station.BitRate = "80Kbps";
                          break;
                        case 0x06:
                          _station.BitRate = "96Kbps";
                          break;
                        case 0x07:
                          _station.BitRate = "112Kbps";
                          break;
                        case 0x08:
                          _station.BitRate = "128Kbps";
                          break;
                        case 0x09:
                          _station.BitRate = "160Kbps";
                          break;
                        case 0x0A:
                          _station.BitRate = "192Kbps";
                          break;
                        case 0x0B:
                          _station.BitRate = "224Kbps";
                          break;
                        case 0x0C:
                          _station.BitRate = "256Kbps";
                          break;
                        case 0x0D:
                          _station.BitRate = "320Kbps";
                          break;
                        case 0x0E:
                          _station.BitRate = "384Kbps";
                          break;
                        default:
                          _station.BitRate = "";
                          break;
                      }

                      // Here bit 1 set means mono; the FM status reply below uses the opposite
                      // sense.
                      _station.Audiomode = ((data[1] & 0x2) == 0x2) ? AudioMode.Mono : AudioMode.Stereo;

                      break;
                    //  DABStatus4 - Data[0] contains signal quality summed from 0x00 to 0xFF
                    case 0x08:
                      // Lower raw values map to higher quality in steps of ten: 0–10 gives 5,
                      // 11–20 gives 4, and 51 or more gives 0. Example: 25 gives 3.
                      byte sq = data[0];
                      if (sq < 11)
                        _station.SignalQuality = 5;
                      else if (sq < 21)
                        _station.SignalQuality = 4;
                      else if (sq < 31)
                        _station.SignalQuality = 3;
                      else if (sq < 41)
                        _station.SignalQuality = 2;
                      else if (sq < 51)
                        _station.SignalQuality = 1;
                      else
                        _station.SignalQuality = 0;
                      break;
                    // DABStatus2
                    case 0x0A:
                      //@36 : Hours (0 - 23)
                      //@37:Minutes (0 - 59)
                      //@38 : Days(1 - 31)
                      //@39 : Months (1 - 12)
                      //@40 : Year (LO byte)
                      //@41 : Year (HI byte)
                      //@42 : bit 7 : status
                      //bit 6 : LTO sense
                      //bit 5 : UTC / local
                      //bit 4 - 0 : LTO*n / 2

                      if (!BitConverter.IsLittleEndian)
                        Array.Reverse(data, 4, 2);
                      // Year is sent low byte first at offset 4, as ToInt16 reads it on a
                      // little-endian host, so only a big-endian host swaps it: DE 07 gives 2014.
                      Int16 year = BitConverter.ToInt16(data, 4);
                      // The DateTime constructor throws on an out-of-range field such as month 0.
                      // The catch logs it, and the finally block still runs.
                      DateTime tmp = new DateTime(year, data[3], data[2], data[0], data[1], 0);
                      _dateTime = tmp.ToString();
                      Dump("DateTime=" + _dateTime);
                      // example: Data(050): {0B-2C-06-06-03-DE-07}
                      break;
                    // DABStatus1 = 0x00
                    case 0x88:
                      // Current-station info uses the same 132-byte layout as the station-list
                      // reply but writes _station. Only CheckForChange's name event follows from
                      // it.
                      _station.Band = RadioBand.DAB;
                      _station.StationName = ArrayToString(data, 0, 16).Trim();
                      _station.ShortStationName = ArrayToString(data, 16, 8).Trim();
                      _station.Multiplex = ArrayToString(data, 29, 16).Trim();
                      _station.FmFrequency = ArrayToString(data, 68, 16).Trim();
                      _station.Genre = ArrayToString(data, 83, 16).Trim();
                      Array.Copy(data, 99, _station.RawDabTuningInfo, 0, 30);
                      break;
                    //  DABStatus3
                    case 0x09:
                      // Lengths 9, 1 and 7 are accepted and leave all state unchanged.
                      break;
                    //  DABStatus
                    case 0x01:
                      break;
                    // DABStatus3
                    case 0x07:
                      break;
                  }
                  break;
                case ModuleSystems.FMTuner:
                  switch (length)
                  {
                    // FM_Status1
                    case 0x0A:
                      // FM status 1 carries the tuned frequency in data 0–3. It sets the band to
                      // FM, sets stereo and ends any scan.
                      _band = RadioBand.FM;

                      _station.Audiomode = AudioMode.Stereo;
                      GetFmFreq(data, 0);
                      _station.Tuning = TuningStatus.Tuned;
                      RaiseFmTuneEvent(_station);
                      _isScanning = false;
                      break;
                    // FM_Status2
                    case 0x0E:
                      // Bit 1 set means stereo here. Signal strength is a big-endian 16-bit value
                      // from data 6–7, capped at 1535 and scaled to 0–100: 768 gives 768*100/1535
                      // = 50.
                      _station.Audiomode = ((data[5] & 0x2) == 0x2) ? AudioMode.Stereo : AudioMode.Mono;
                      int iSignalStrength = (data[6] * 256) + data[7];
                      if (iSignalStrength > 1535)
                        iSignalStrength = 1535;
                      _station.SignalQuality = iSignalStrength * 100 / 1535;
                      break;
                  }
                  break;
                case ModuleSystems.DABTune:
                  break;
              }
              break;
            case 0x81:
              // Push scan info to progress bar.
              Dump("PM_DABScanUpdate");
              // get progress percentage
              int wCounter = data[2] * 256 + data[3] - 10933;
              // Progress comes from the big-endian counter in data 2–3. A counter of 10933 gives 0
              // and 14950 gives 100; integer division truncates, and counters below 10933 give
              // negative values.
              int tmpProgress = (wCounter * 100) / 4017;

              // Data 7 adds this update's station count to the running total.
              _dabScanStationsFound += data[7];

              // A zero first byte in the 16-byte name at data 9 means there is no name, so the
              // multiplex is blanked.
              if (data[9] == 0)
              {
                _newStation.Multiplex = "";               // invalid ensemble name
              }
              else
              {
                _newStation.Multiplex = ArrayToString(data, 9, 16).Trim();
              }

              RaiseDabScanEvent(tmpProgress, _dabScanStationsFound, _newStation.Multiplex);

              _dabTransponders++;

              // The scan counts as finished when the counter's high byte is 0x3A. The station walk
              // then starts from the next DAB tune update, which calls DABStationSearchAndStore.
              if (data[2] == 0x3A)
              {
                _isScanning = false;
                _isStationScanning = true;
                Dump("Finished scanning by checking received radio packet. DABTransponders= " + _dabTransponders.ToString());
                _dabChannelsFoundProgress = 0;
              }
              break;

            case 0x82:
              // message[10] (data[2]) is the text length; a blank update carries 0.
              if (message[10] == 0)
              {
                Dump("PM_TextUpdate - Radio text update ignored - blank.");
                return;
              }
              Dump("PM_TextUpdate - Radio text update.");
              
              // dump buffer to check data in log
              DumpBuffer(data, 0, data[2], false);

              // Populate RDS string
              _station.RdsText = ArrayToString(data, 3, data[2]).Trim();
              break;

            case 0x84:
              Dump("PM_DABTuneUpdate");

              // Tune update: the same fields as the station-list reply, shifted by one because
              // data 0 is the tuning state.
              _station.Band = RadioBand.DAB;
              _station.StationName = ArrayToString(data, 1, 16).Trim();
              _station.ShortStationName = ArrayToString(data, 17, 8).Trim();
              _station.Multiplex = ArrayToString(data, 30, 16).Trim();
              _station.FmFrequency = ArrayToString(data, 69, 16).Trim();
              _station.Genre = ArrayToString(data, 84, 16).Trim();
              Array.Copy(data, 100, _station.RawDabTuningInfo, 0, 30);
              
              // Only 0x00, 0x04 and 0x05 change Tuning; 0x01, 0x02 and other values keep the
              // previous state.
              switch (data[0])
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

              // Once tuned, bit rate and signal quality are requested at once rather than at the
              // next poll.
              if (_station.Tuning == TuningStatus.Tuned)
              {
                SendCommandToModule(ModuleSystems.DABStatus, ModuleCommands.DABStatus3);
                SendCommandToModule(ModuleSystems.DABStatus, ModuleCommands.DABStatus4);
              }
              break;

            case 0x86:
              Dump("PM_FMScanUpdate - FM scan update.");
              // The frequency is in data 1–4. Bit 1 of data 0 set marks the scan as stopped on a
              // station, which re-enables polling.
              GetFmFreq(data, 1);
              if ((data[0] & 0x2) == 0x2)
              {
                _isScanning = false;
                _TimerPolling.Enabled = true;
                _station.Tuning = TuningStatus.Tuned;
                RaiseFmTuneEvent(_station);
              }
              else
              {
                _isScanning = true;
                _TimerPolling.Enabled = false;
                _station.Tuning = TuningStatus.Tuning;

                // Scan events are raised only when Freq divides evenly by 100, so not every step
                // raises one.
                if (_station.Freq / 100d % 1 == 0)
                  RaiseFmScanEvent(_isScanning, _station.FmFrequency);
              }
              break;
            case 0x96:
              Dump("PM_FMNameUpdate - FM station name update.");
              // The FM name is 8 bytes from data 1; CheckForChange reports it.
              _station.StationName = ArrayToString(data, 1, 8).Trim();
              break;
            default:
              Dump("Unhandled message");
              break;
          }
        }
      }
      catch(Exception ex)
      {
        Dump(ex.Message + ex.StackTrace);
      }
      finally
      {
        // Runs even when decoding threw, so events for fields already updated still fire and the
        // queue can still advance.
        CheckForChange();
        // If the sequence ID returned by the radio doesn't match the sequence ID of the command
        // the module was sent then ignore the response, e.g. a RsqStatus message may have been
        // lost due to RX poller collision with a module response.
        lock (_queueLock)
        {
          if (txSequenceId == _sequenceId)
          {
            if (_queue.Count > 0)
              _queue.Dequeue();

            if (_queue.Count > 0)
              SendQueuedItemToModule();
          }
        }
      }
    }

    #endregion

    #region Radio Control Functions
    /// <summary>
    /// Returns 0 on success, -2 for an empty name and -1 when the port could not be opened. An
    /// exception in the first or last stage sets -1, but the remaining steps still run. State,
    /// queue and partial reply are cleared, and a port already open is closed with a 1 s pause
    /// before reopening. It ends with RadioReset, so success means only that the reset was sent;
    /// the ATR reply or RadioNotFoundEvent follows later.
    /// </summary>
    public int Open(string serialPortName)
    {
      int ret = 0;
      Dump("Radio Init called");

      try
      {
        if (serialPortName == "")
          return -2;
        _power = RadioState.RadioOff;
        _band = RadioBand.FM;
        _TimerPolling.Enabled = false;

        _station.Clear();
        _queue.Clear();
        _message.Clear();

        Dump("Radio Init on COM Port: " + serialPortName);

        if (_serialPort.IsOpen)
        {
          _serialPort.DiscardOutBuffer();
          _serialPort.DiscardInBuffer();
          _serialPort.Close();
          Thread.Sleep(1000);
        }
      }
      catch (Exception e)
      {
        Dump("Exception: " + e.ToString() + " in RadioInit0");
        ret = -1;
      }

      try
      {
        _serialPort.PortName = serialPortName;
        _serialPort.BaudRate = 115200;
        _serialPort.DataBits = 8;
        _serialPort.Parity = Parity.None;
        _serialPort.StopBits = StopBits.One;
        // A threshold of 1 raises DataReceived as soon as any byte arrives; the handler waits
        // until 32 are present.
        _serialPort.ReceivedBytesThreshold = 1;
        _serialPort.Open();
        int retry = 0;

        // Checks IsOpen up to 40 times at 25 ms intervals, about one second, before giving up.
        while (!_serialPort.IsOpen && retry < 40)
        {
          Thread.Sleep(25);
          retry++;
        }

        if (!(_serialPort.IsOpen))
        {
          Dump("OpenSerialPort():  Could not open serial port");
          return -1;
        }
      }
      catch (Exception e)
      {
        Dump("Exception: " + e.ToString() + " in RadioInit1");
        ret = -1;
      }

      try
      {
        RadioReset();
      }
      catch (Exception e)
      {
        Dump("Exception: " + e.ToString() + " in RadioInit2");
        ret = -1;
      }

      return ret;
    }

    /// <summary>
    /// Clears state and queue, then waits until unread whole frames are consumed. If the radio is
    /// on it queues the off command, which the empty queue lets it write at once, and closes the
    /// port. Exceptions are only logged.
    /// </summary>
    public void Close()
    {
      try
      {
        Dump("Close()");
        _TimerPolling.Enabled = false;

        _station.Clear();
        _queue.Clear();
        _message.Clear();

        if (_serialPort != null)
        {
          // Waits until the receive handler has read the whole frames that came in; a partial
          // frame is left, as the handler leaves it.
          while (_serialPort.BytesToRead >= 32)
          {
            Thread.Sleep(100);
          }

          if (_serialPort.IsOpen)
          {
            Dump("   Serial port open, close radio.");
            if (_power == RadioState.RadioOn)
            {
              Dump("   Radio still on, send CMD_RadioOff.");
              CmdRadioOff(false);
            }

            // Gives the off command 200 ms before the port closes; no reply is waited for.
            Thread.Sleep(200);

            if (_serialPort.IsOpen)
            {
              Dump("   Serial port open, close port.");
              _serialPort.Close();
              Thread.Sleep(1000);
            }
          }
          else
          {
            Dump("   Serial port already closed.");
          }
        }
      }
      catch (Exception e)
      {
        Dump("Close() Exception: " + e.ToString());
      }
    }

    /// <summary>
    /// Does nothing unless the last power reply said on. The state changes only when the off reply
    /// arrives.
    /// </summary>
    public void RadioOff()
    {
      if (_power == RadioState.RadioOn)
      {
        Dump("RadioOff()");
        CmdRadioOff(false);
      }
    }

    /// <summary>
    /// The band is stored even when RadioOn then sends nothing because the radio is already on.
    /// </summary>
    public void RadioOn(RadioBand band)
    {
      _band = band;
      RadioOn();
    }

    /// <summary>
    /// Queues FM on with one data byte 0x01, or DAB on with none, only if the port is open and the
    /// power state is off. Power and band are updated from the reply.
    /// </summary>
    public void RadioOn()
    {
      if (!(_serialPort.IsOpen))
        Dump("RadioOn() failed because COM Port not set.");

      else if (_power == RadioState.RadioOff)
      {
        Dump("RadioOn()");
        _station.Clear();
 
        _isScanning = false;
        switch (_band)
        {
          case RadioBand.FM:
            SendCommandToModule(ModuleSystems.Power, ModuleCommands.FMOn, 0x01);
            break;
          case RadioBand.DAB:
            SendCommandToModule(ModuleSystems.Power, ModuleCommands.DABOn);
            break;
        }
      }
    }

    #endregion

    #region FM and DAB Commands

    /// <summary>
    /// Queues one FM full-status request or the two DAB status requests. It is skipped while off,
    /// while scanning or while the poll timer is disabled, so a direct call does nothing when
    /// polling is stopped.
    /// </summary>
    public void PollRadioStatus()
    {
      if (_power != RadioState.RadioOn || _isScanning || _TimerPolling.Enabled == false)
        return;

      switch (Band)
      {
        case RadioBand.FM:
          SendCommandToModule(ModuleSystems.FMTuner, ModuleCommands.FMStatusFull);
          break;
        case RadioBand.DAB:
          SendCommandToModule(ModuleSystems.DABStatus, ModuleCommands.DABStatus3);
          SendCommandToModule(ModuleSystems.DABStatus, ModuleCommands.DABStatus4);
          break;
      }
    }

    /// <summary>
    /// Band switch: an off command with its power event suppressed, then DAB on. Both are queued,
    /// and the second is written only after the off reply.
    /// </summary>
    public void RadioDAB()
    {
      if (_power == RadioState.RadioOn)
      {
        Dump("RadioDAB()");
        CmdRadioOff(true);
        SendCommandToModule(ModuleSystems.Power, ModuleCommands.DABOn);
      }
    }
    /// <summary>
    /// Scroll commands carry one zero data byte. Replies under the DABStation system with length
    /// 0x88 fill _newStation and go to RaiseDabStationEvent.
    /// </summary>
    public void DABStationDown()
    {
      if (_power == RadioState.RadioOn && Band == RadioBand.DAB && !_isScanning)
      {
        SendCommandToModule(ModuleSystems.DABStation, ModuleCommands.DABScrollDown, 0x00);
      }
    }
    public void DABStationUp()
    {
      if (_power == RadioState.RadioOn && Band == RadioBand.DAB && !_isScanning)
      {
        SendCommandToModule(ModuleSystems.DABStation, ModuleCommands.DABScrollUp, 0x00);
      }
    }
    public void DABStationFirst()
    {
      if (_power == RadioState.RadioOn && Band == RadioBand.DAB && !_isScanning)
      {
        SendCommandToModule(ModuleSystems.DABStation, ModuleCommands.DABFirst);
        Dump("DABStationFirst()");
      }
    }
    public void DABStationLast()
    {
      if (_power == RadioState.RadioOn && Band == RadioBand.DAB && !_isScanning)
      {
        SendCommandToModule(ModuleSystems.DABStation, ModuleCommands.DABLast);
        Dump("DABStationLast()");
      }
    }

    /// <summary>
    /// Starts the station walk only while no station has been stored yet; later tune updates during
    /// the walk call it again, and it then does nothing. The walk clears the list and requests the
    /// first station; each station reply then stores a clone and requests the next.
    /// </summary>
    public void DABStationSearchAndStore()
    {
      if(_dabChannelsFoundProgress == 0)
      {
        _stationList.Clear();
        Dump("DABStationSearchAndStore - scrolling through all channels in module and storing them.");
        DABStationFirst();
      }
    }

    /// <summary>
    /// Tunes to the station in _newStation, the last previewed or walked one, by sending its raw
    /// tuning bytes as the DABTune data. With 30 bytes this goes out as a first frame of type 0x01
    /// plus one continuation frame.
    /// </summary>
    public void DABTuneStation()
    {
      if (_power == RadioState.RadioOn && Band == RadioBand.DAB && !_isScanning)
      {
        Dump("DABTuneStation()");
        if (_newStation.IsValid)
        {
          string b;
          if (_newStation.Band == RadioBand.FM)
            b = "<FM>";
          else
            b = "<DAB>";

          Dump("   RadioTune(): " + _newStation.StationName + " " + b + " FM Freq= " + _newStation.FmFrequency + " DAB RTI= " + _newStation.RawDabTuningInfo[0].ToString("X2") + _newStation.RawDabTuningInfo[1].ToString("X2") + _newStation.RawDabTuningInfo[2].ToString("X2") + _newStation.RawDabTuningInfo[3].ToString("X2") + _newStation.RawDabTuningInfo[4].ToString("X2") + _newStation.RawDabTuningInfo[5].ToString("X2") + _newStation.RawDabTuningInfo[6].ToString("X2") + _newStation.RawDabTuningInfo[7].ToString("X2") + _newStation.RawDabTuningInfo[8].ToString("X2") + _newStation.RawDabTuningInfo[9].ToString("X2") + _newStation.RawDabTuningInfo[10].ToString("X2") + _newStation.RawDabTuningInfo[11].ToString("X2"));

          SendCommandToModule(ModuleSystems.DABTune, ModuleCommands.DABTune, _newStation.RawDabTuningInfo);
        }
      }
    }

    /// <summary>
    /// Sends a caller's station tuning bytes. Unlike RadioTune it never switches band, and it does
    /// nothing unless the radio is in DAB.
    /// </summary>
    public void DABTuneDirectStation( Station station )
    {
      if (_power == RadioState.RadioOn && Band == RadioBand.DAB && !_isScanning )
      {
        Dump("DABTuneDirectStation()");
        if (station.IsValid)
        {
          SendCommandToModule(ModuleSystems.DABTune, ModuleCommands.DABTune, station.RawDabTuningInfo);
        }
      }
    }

    /// <summary>
    /// Tunes to a station of either band and switches band first when needed. The switch completes
    /// on the reply thread, so it sleeps 1500 ms and rereads Band. A DAB tune is queued either way,
    /// while the FM path goes through FMTuneFreq, which sends nothing if the band is still DAB.
    /// </summary>
    public void RadioTune(Station station)
    {
      if (station == null)
      {
        Dump("RadioTune(): ERROR Station is NULL");
        return;
      }

      //    ******************* WARNING DON'T use tuneDirect, not complete yet !
      string band;
      if (station.Band == RadioBand.FM)
        band = "<FM>";
      else
        band = "<DAB>";

      Dump("   RadioTune(): " + station.StationName + " " + band + " FM Freq= " + station.FmFrequency + " DAB RTI= " + station.RawDabTuningInfo[0].ToString("X2") + station.RawDabTuningInfo[1].ToString("X2") + station.RawDabTuningInfo[2].ToString("X2") + station.RawDabTuningInfo[3].ToString("X2") + station.RawDabTuningInfo[4].ToString("X2") + station.RawDabTuningInfo[5].ToString("X2") + station.RawDabTuningInfo[6].ToString("X2") + station.RawDabTuningInfo[7].ToString("X2") + station.RawDabTuningInfo[8].ToString("X2") + station.RawDabTuningInfo[9].ToString("X2") + station.RawDabTuningInfo[10].ToString("X2") + station.RawDabTuningInfo[11].ToString("X2"));


      string bName;
      if (Band == RadioBand.FM)
        bName = "FM";
      else
        bName = "DAB";

      // The log lines above run even when the radio is off or scanning; only the tune itself is
      // gated here.
      if (_power == RadioState.RadioOn && !_isScanning)
      {
        if (station.Band == RadioBand.DAB && station.IsValid)
        {
          if (Band == RadioBand.FM)
          {
            Dump("  RadioTune() Radio is in the wrong band-> " + bName);
            RadioDAB();
            Thread.Sleep(1500);
            bName = (Band == RadioBand.FM) ? "FM" : "DAB";
            Dump("  RadioTune() Radio is now in band -> " + bName);
          }

          Dump(" RadioTune() DAB " + station.StationName);
          SendCommandToModule(ModuleSystems.DABTune, ModuleCommands.DABTune, station.RawDabTuningInfo);
        }
        else if (station.Band == RadioBand.FM && station.IsValid)
        {
          Dump("RadioTune() FM " + station.StationName + " frequency: " + station.FmFrequency.ToString());
          if (Band == RadioBand.DAB)
          {
            RadioFM();
            Thread.Sleep(1500);
          }
          FMTuneFreq(station.Freq);
        }
        else
          Dump("RadioTune() ** Station Not Valid **");
      }
    }

    /// <summary>
    /// Powers off with the event suppressed and then sends DAB on with the DABOnClear command, so
    /// the resulting power reply sets the band to DAB.
    /// </summary>
    public void DABScan()
    {
      if (_power == RadioState.RadioOn && !_isScanning)
      {
        Dump("DABScan()");
        CmdRadioOff(true);
        SendCommandToModule(ModuleSystems.Power, ModuleCommands.DABOnClear);
      }
    }

    /// <summary>
    /// Maps 0, 1 and 2 to the station, time/date and signal status requests. Any other value sends
    /// nothing.
    /// </summary>
    public void DABInfo(int item)
    {
      if (_power == RadioState.RadioOn && Band == RadioBand.DAB && !_isScanning)
      {
        Dump("DABInfo(" + item.ToString() + ")");
        switch (item)
        {
          case 0:
            SendCommandToModule(ModuleSystems.DABStatus, ModuleCommands.Station);
            break;
          case 1:
            SendCommandToModule(ModuleSystems.DABStatus, ModuleCommands.TimeDate);
            break;
          case 2:
            SendCommandToModule(ModuleSystems.DABStatus, ModuleCommands.DigitalSignal);
            break;
        }
      }
    }

    #endregion

    #region FM Commands

    /// <summary>
    /// Band switch to FM, mirroring RadioDAB: off with the power event suppressed, then FM on with
    /// data byte 0x01.
    /// </summary>
    public void RadioFM()
    {
      if (_power == RadioState.RadioOn)
      {
        Dump("RadioFM()");
        CmdRadioOff(true);
        SendCommandToModule(ModuleSystems.Power, ModuleCommands.FMOn, 0x01);
      }
    }

    public void FMAuto()
    {
      if (_power == RadioState.RadioOn && Band == RadioBand.FM)
      {
        SendCommandToModule(ModuleSystems.FMTuner, ModuleCommands.FMAuto);
        Dump("FMAuto()");
      }
    }

    public void FMMono()
    {
      if (_power == RadioState.RadioOn && Band == RadioBand.FM)
      {
        SendCommandToModule(ModuleSystems.FMTuner, ModuleCommands.FMMono);
        Dump("FMMono()");
      }
    }

    /// <summary>
    /// Clears the station and lets CheckForChange report the cleared fields before the scan starts,
    /// then queues FMAuto ahead of the scan command.
    /// </summary>
    public void FMScanDown()
    {
      if (_power == RadioState.RadioOn && Band == RadioBand.FM)
      {
        _station.Clear();
        CheckForChange();
        SendCommandToModule(ModuleSystems.FMTuner, ModuleCommands.FMAuto);
        SendCommandToModule(ModuleSystems.FMTuner, ModuleCommands.FMScanDown);
        Dump("FMScanDown()");
      }
    }

    public void FMScanUp()
    {
      if (_power == RadioState.RadioOn && Band == RadioBand.FM)
      {
        _station.Clear();
        CheckForChange();
        SendCommandToModule(ModuleSystems.FMTuner, ModuleCommands.FMAuto);
        SendCommandToModule(ModuleSystems.FMTuner, ModuleCommands.FMScanUp);
        Dump("FMScanUp()");
      }
    }

    /// <summary>
    /// Acts only while scanning. It queues FMAuto and then a tune-up with data byte 0x00.
    /// </summary>
    public void FMScanStop()
    {
      if (_power == RadioState.RadioOn && Band == RadioBand.FM && _isScanning)
      {
        SendCommandToModule(ModuleSystems.FMTuner, ModuleCommands.FMAuto);
        SendCommandToModule(ModuleSystems.FMTuner, ModuleCommands.FMTuneUp, 0x00);
        Dump("FMScanStop()");
      }
    }

    /// <summary>
    /// Accepts 87500–108000 inclusive and sends the value as a 4-byte big-endian integer, so 98500
    /// becomes 00 01 80 C4. Out-of-range values return false. When the radio is off or not in FM
    /// nothing is sent, yet true is returned. The displayed frequency is set locally before the
    /// module answers.
    /// </summary>
    public bool FMTuneFreq(int frequency)
    {
      Dump("FMTuneFreq()");

      if (_power == RadioState.RadioOn && Band == RadioBand.FM)
      {
        byte[] b;

        if (frequency > 108000)
        {
          Dump("   ERROR: Frequency too high: " + frequency.ToString());
          return false;
        }
        if (frequency < 87500)
        {
          Dump("   ERROR: Frequency too low: " + frequency.ToString());
          return false;
        }

        b = BitConverter.GetBytes(frequency);
        if (BitConverter.IsLittleEndian)
          Array.Reverse(b);

        _station.Clear();
        _station.FmFrequency = (frequency / 1000.0).ToString("##.00");
        CheckForChange();

        SendCommandToModule(ModuleSystems.FMTuner, ModuleCommands.FMAuto);
        SendCommandToModule(ModuleSystems.FMTuner, ModuleCommands.FMTune, b);
      }
      return true;
    }
    /// <summary>
    /// Sends step data 0x02 when the current Freq divides evenly by 100 and 0x01 otherwise;
    /// FMTuneDown uses the same rule.
    /// </summary>
    public void FMTuneUp()
    {
      if (_power == RadioState.RadioOn && Band == RadioBand.FM)
      {
        byte data = 0x01;
        if (CurrentStation.Freq / 100m % 1 == 0)
          data = 0x02;

        SendCommandToModule(ModuleSystems.FMTuner, ModuleCommands.FMTuneUp, data);
        Dump("FMTuneUp()");
      }
    }
    
    public void FMTuneDown()
    {
      Dump("FMTuneDown()");
      if (_power == RadioState.RadioOn && Band == RadioBand.FM)
      {
        byte data = 0x01;
        if (CurrentStation.Freq / 100m % 1 == 0)
          data = 0x02;

        SendCommandToModule(ModuleSystems.FMTuner, ModuleCommands.FMTuneDown, data);
      }
    }
    #endregion

    #region Event Handling and Timers

    /// <summary>
    /// Events fire on the thread that decoded the reply or ran the timer, so handlers that touch UI
    /// must marshal themselves.
    /// </summary>
    public event EventHandler<RadioStatusEventArgs> RadioStatusEvent;
    public event EventHandler RadioInitializedEvent;
    public event EventHandler RadioNotFoundEvent;
    public event EventHandler<RadioPowerEventArgs> RadioPowerEvent;
    public event EventHandler<RadioTextEventArgs> RadioTextEvent;
    public event EventHandler<RadioBandEventArgs> RadioBandEvent;
    public event EventHandler<DabStationEventArgs> DabStationPreviewEvent;
    public event EventHandler<DabTuneEventArgs> DabTuneEvent;
    public event EventHandler<DabScanEventArgs> DabScanEvent;
    public event EventHandler<DabStationsScannedEventArgs> DabStationsScannedEvent;
    public event EventHandler<FmTuneEventArgs> FmTuneEvent;
    public event EventHandler<FMScanEventArgs> FmScanEvent;
    public event EventHandler<StationNameEventArgs> FmStationNameEvent;
    public event EventHandler<DisplayFaultEventArgs> DisplayFaultEvent;

    private void RaiseDisplayFaultEvent(string msg)
    {
      if (!_isDebugging)
        return;
      
      msg = "Venice5Slave-> " + msg;
      if (DisplayFaultEvent != null)
      {
        DisplayFaultEventArgs eventArgs = new DisplayFaultEventArgs(msg);
        DisplayFaultEvent(this, eventArgs);
      }
    }

    /// <summary>
    /// Raised with null event arguments when the ATR wait times out.
    /// </summary>
    private void RaiseRadioNotFoundEvent()
    {
      if (RadioNotFoundEvent != null)
      {
        RadioNotFoundEvent(this, null);
      }
    }

    private void RaiseRadioInitializedEvent()
    {
      if (RadioInitializedEvent != null)
      {
        RadioInitializedEvent(this, null);
      }
    }

    private void RaiseDabScanEvent(int pc, int count, string mux)
    {
      if (_power == RadioState.RadioOff)
        return;

      if (DabScanEvent != null)
      {
        DabScanEventArgs eventArgs = new DabScanEventArgs(pc, count, mux);
        DabScanEvent(this, eventArgs);
      }
    }

    /// <summary>
    /// During the station walk, each reply stores a clone of _newStation and asks for the next
    /// station until the count reaches the scan's total; the reply after that ends the walk and
    /// raises the full list. With 3 stations found, replies 1–3 are stored and the 4th raises the
    /// list; with 0 found, the first reply raises an empty list. Outside the walk, a reply is only
    /// a preview.
    /// </summary>
    private void RaiseDabStationEvent(Station station)
    {
      if (_power == RadioState.RadioOff)
        return;

      if (_isStationScanning)
      {
        // One station is stored for each one found; the reply after the last raises the list.
        if (_dabChannelsFoundProgress < _dabScanStationsFound)
        {
          Dump("RaiseDabStationEvent() ****** Auto station scan number " + _dabChannelsFoundProgress.ToString() + " " + station.StationName + " " + station.FmFrequency + " " + station.ShortStationName + "******");
          _stationList.Add(_newStation.Clone());
          Dump(_newStation.StationName);

          DABStationUp();
          _dabChannelsFoundProgress++;
        }
        else
        {
          _isStationScanning = false;

          // The walk has already ended here, so with no subscriber the list simply stays in
          // StationList.
          if (DabStationsScannedEvent == null)
            return;

          // Debug dump of list contents
          foreach (Station s in _stationList)
            Dump("RaiseDabStationEvent() Station: " + s.StationName);

          DabStationsScannedEventArgs eventArgs = new DabStationsScannedEventArgs(_stationList);
          DabStationsScannedEvent(this, eventArgs);
        }
      }
      else
      {
        if (DabStationPreviewEvent != null)
        {
          Dump("RaiseDabStationEvent() DABStation: " + station.StationName);
          DabStationEventArgs eventArgs = new DabStationEventArgs(station);
          DabStationPreviewEvent(this, eventArgs);
        }
      }
    }

    /// <summary>
    /// After the tune event, the first tune update following a scan starts the station walk. At
    /// later steps DABStationSearchAndStore does nothing.
    /// </summary>
    private void RaiseDabTuneEvent(Station station)
    {
      if (_power == RadioState.RadioOff)
        return;

      if (DabTuneEvent != null)
      {
        DabTuneEventArgs eventArgs = new DabTuneEventArgs(station.StationName, station.Multiplex, station.FmFrequency, station.Genre, station.Tuning, station.RawDabTuningInfo);
        DabTuneEvent(this, eventArgs);
      }

      // See if we need to start the next station auto scan sequence.
      // This will be the case if we just tuned to the next DAB channel or if this
      // is the first tune after a station scan of this DAB channel.
      if (_isStationScanning)
      {
        DABStationSearchAndStore();
      }
    }

    private void RaiseFmScanEvent(bool scanning, string frequency)
    {
      if (_power == RadioState.RadioOff)
        return;

      if (FmScanEvent != null)
      {
        FMScanEventArgs eventArgs = new FMScanEventArgs(scanning, frequency);
        FmScanEvent(this, eventArgs);
      }
    }

    private void RaiseFmTuneEvent(Station station)
    {
      if (_power == RadioState.RadioOff)
        return;

      if (FmTuneEvent != null)
      {
        FmTuneEventArgs eventArgs = new FmTuneEventArgs(station.FmFrequency);
        FmTuneEvent(this, eventArgs);
      }
    }

    private void RaiseRadioBandEvent(RadioBand band)
    {
      if (_power == RadioState.RadioOff)
        return;

      if (RadioBandEvent != null)
      {
        RadioBandEventArgs eventArgs = new RadioBandEventArgs(band);
        RadioBandEvent(this, eventArgs);
      }
    }

    /// <summary>
    /// Not gated on power state, so the off event still goes out. It is skipped while
    /// _supressPowerOffEvent is set.
    /// </summary>
    private void RaiseRadioPowerEvent(RadioState power)
    {
      if (_supressPowerOffEvent)
        return;

      if (RadioPowerEvent != null)
      {
        RadioPowerEventArgs eventArgs = new RadioPowerEventArgs(power);
        RadioPowerEvent(this, eventArgs);
      }
    }

    /// <summary>
    /// Not gated on power state, so status changes found by CheckForChange are reported even after
    /// the radio goes off.
    /// </summary>
    private void RaiseRadioStatusEvent(RadioBand band, AudioMode mode, string bitrate, int quality)
    {
      if (RadioStatusEvent != null)
      {
        RadioStatusEventArgs eventArgs = new RadioStatusEventArgs(band, mode, bitrate, quality);
        RadioStatusEvent(this, eventArgs);
      }
    }

    /// <summary>
    /// Serves both bands; CheckForChange passes either the FM frequency or the multiplex text.
    /// </summary>
    private void RaiseNameEvent(string name, string frequency)
    {
      if (_power == RadioState.RadioOff)
        return;

      if (FmStationNameEvent != null)
      {
        StationNameEventArgs eventArgs = new StationNameEventArgs(name, frequency);
        FmStationNameEvent(this, eventArgs);
      }
    }

    private void RaiseRadioTextEvent(string radioText)
    {
      if (_power == RadioState.RadioOff)
        return;

      if (RadioTextEvent != null)
      {
        RadioTextEventArgs eventArgs = new RadioTextEventArgs(radioText);
        RadioTextEvent(this, eventArgs);
      }
    }

    /// <summary>
    /// Skips the tick while polling is inhibited or any command is pending, so polls are not queued
    /// behind other commands. The count is read without _queueLock.
    /// </summary>
    void TimerPollingElapsed(object sender, ElapsedEventArgs e)
    {
      if (_pollInhibit || _queue.Count != 0)
        return;

      PollRadioStatus();
    }

    /// <summary>
    /// Runs when no reply arrived in time. While waiting for the ATR it reports the radio missing
    /// and stops. Otherwise the first timeout resends the head with a new sequence id, the second
    /// drops it and writes the next command, and a third clears the queue. Only a decoded reply
    /// resets the count, so until one arrives every later timeout clears the queue. The timer
    /// disarms itself first and is re-armed only by a write.
    /// </summary>
    void TimerCommTimeoutElapsed(object sender, ElapsedEventArgs e)
    {
      _timerCommTimeout.Enabled = false;

      if (_waitingForAtr == true)
      {
        RaiseRadioNotFoundEvent();
        return;
      }

      _errorCount++;

      lock (_queueLock)
      {
        if (_errorCount < 2)
        {
          if (_queue.Count > 0)
            SendQueuedItemToModule();
        }
        else if (_errorCount == 2)
        {
          if (_queue.Count > 0)
            _queue.Dequeue();

          if (_queue.Count > 0)
            SendQueuedItemToModule();
        }
        else
        {
          _queue.Clear();
        }
      }
    }

    /// <summary>
    /// Sends any command code under the FMTuner system. The decimal is truncated to a byte, and
    /// values outside 0–255 throw OverflowException.
    /// </summary>
    public void TestCommand( decimal cmd)
    {
      SendCommandToModule(ModuleSystems.FMTuner, (ModuleCommands)(byte)cmd);
    }

    #endregion
  }
}
