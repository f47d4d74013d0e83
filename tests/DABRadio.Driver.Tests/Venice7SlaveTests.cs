/*
 * Tests Venice7Slave's byte framing over a Pty. Replies are built as 32-byte frames ending in a
 * CRC, and PowerOn takes the driver through initialisation and power-on. NextFrame cuts each
 * written frame out of the bytes read back from the pty. The tests check that each command goes
 * out as C0, 00, sequence id, command byte, data, EF, C0, with C0 and DB escaped in the data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Venice5Module;
using Xunit;
using V7 = DABRadio.Venice7Slave;

namespace DABRadio.Driver.Tests
{
  public class Venice7SlaveTests
  {
    /// <summary>
    /// Command 0x03 followed by 97300 kHz as four big-endian bytes: 0x00017C14 = 65536 + 31764.
    /// </summary>
    private static readonly byte[] Tune97300 = { 0x03, 0x00, 0x01, 0x7C, 0x14 };

    /// <summary>A 32-byte reply in the layout both drivers parse: [1] kind, [2] sequence id, [3] length, [7] system, data from [8].</summary>
    private static byte[] Reply(byte kind, byte system, params byte[] data)
    {
      return Answer(0xFF, kind, system, data);
    }

    private static byte[] Answer(byte seq, byte kind, byte system, params byte[] data)
    {
      var frame = new byte[32];
      // Bytes 4 to 6 stay zero, and the length byte counts four plus the data bytes.
      new byte[] { 0x10, kind, seq, (byte)(4 + data.Length), 0, 0, 0, system }.Concat(data).ToArray().CopyTo(frame, 0);
      // The CRC is taken over the whole frame while bytes 30 and 31 are still zero, then stored
      // high byte first.
      var crc = Module.Crc(frame);
      frame[30] = (byte)(crc >> 8);
      frame[31] = (byte)crc;
      return frame;
    }

    /// <summary>The next frame the driver writes, from 0xC0 to its closing EF C0.</summary>
    private static byte[] NextFrame(Pty pty, List<byte> pending)
    {
      var deadline = DateTime.UtcNow.AddSeconds(5);
      while (DateTime.UtcNow < deadline)
      {
        // A frame must start at pending[0], and the first EF C0 after it ends the frame. Bytes
        // after it stay in pending for the next call, so callers pass the same list each time.
        for (var end = 2; end < pending.Count; end++)
          if (pending[0] == 0xC0 && pending[end - 1] == 0xEF && pending[end] == 0xC0)
          {
            var frame = pending.Take(end + 1).ToArray();
            pending.RemoveRange(0, end + 1);
            return frame;
          }
        pending.AddRange(pty.Read(100));
      }
      throw new TimeoutException("No frame");
    }

    private static V7.Venice7Slave PowerOn(Pty pty, byte[] powerReply, List<string> events)
    {
      var radio = new V7.Venice7Slave();
      radio.RadioInitializedEvent += (s, e) => events.Add("initialized");
      radio.RadioPowerEvent += (s, e) => events.Add(e.Power.ToString());
      radio.RadioBandEvent += (s, e) => events.Add(e.Band.ToString());
      radio.Open(pty.PortName);
      pty.Write(Reply(0x8A, 0));
      // The 0x8A reply brings the initialised event, and the power reply then adds power and band,
      // three events in all. SpinUntil's result is not checked here; the callers' assertions catch
      // a miss.
      SpinWait.SpinUntil(() => events.Count == 1, 3000);
      pty.Write(powerReply);
      SpinWait.SpinUntil(() => events.Count == 3, 3000);
      return radio;
    }

    [Fact]
    public void SendsEachCommandByteThenItsDataEscaped()
    {
      using (var pty = new Pty())
      {
        var events = new List<string>();
        var radio = PowerOn(pty, Reply(0x80, 0x02, 0x00, 0x01, 0x56, 0x36, 0, 0), events);
        Assert.Equal(new[] { "initialized", "RadioOn", "FM" }, events);

        var pending = new List<byte>();
        Assert.True(radio.FMTuneFreq(97300));
        var auto = NextFrame(pty, pending);
        // The sequence id is read back from the frame itself, since the driver chooses it.
        Assert.Equal(new byte[] { 0xC0, 0x00, auto[2], 0x09, 0xEF, 0xC0 }, auto);
        // The answer, echoing the frame's sequence id, sends the next command at once. On a busy
        // machine the timeout can resend the first command, with a new id, before the answer is read.
        var tune = auto;
        while (tune[3] == 0x09)
        {
          pty.Write(Answer(tune[2], 0x80, 0x0C));
          tune = NextFrame(pty, pending);
        }
        Assert.Equal(new byte[] { 0xC0, 0x00, tune[2] }.Concat(Tune97300).Concat(new byte[] { 0xEF, 0xC0 }), tune);
        radio.Close();
      }

      using (var pty = new Pty())
      {
        var radio = PowerOn(pty, Reply(0x80, 0x02, 1), new List<string>());
        var tuning = new byte[] { 0xC0, 0xDB, 0x01 };
        radio.DABTuneDirectStation(new Station { Band = RadioBand.DAB, RawDabTuningInfo = tuning });
        var frame = NextFrame(pty, new List<byte>());
        // Escaping turns C0 into DB DC and DB into DB DD, while 0x01 passes unchanged. Only the
        // first ten bytes are compared.
        Assert.Equal(new byte[] { 0xC0, 0x00, frame[2], 0x02, 0xDB, 0xDC, 0xDB, 0xDD, 0x01, 0x00 }, frame.Take(10));
        radio.Close();
      }
    }
  }
}
