// Part of the stand-in for the Venice 5 module: a pseudo-terminal through libc, whose slave path
// is the serial port name the driver opens, and whose master end is the module's.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Venice5Module
{
  public sealed class Pty : IDisposable
  {
    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
      public int Fd;
      public short Events;
      public short Revents;
    }

    private const int ORdWr = 2, ONoCtty = 0x100;
    private const short PollIn = 1, PollHup = 0x10;

    [DllImport("libc.so.6", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc.so.6")] private static extern int grantpt(int fd);
    [DllImport("libc.so.6")] private static extern int unlockpt(int fd);
    [DllImport("libc.so.6")] private static extern IntPtr ptsname(int fd);
    [DllImport("libc.so.6")] private static extern int open(string path, int flags);
    [DllImport("libc.so.6")] private static extern int close(int fd);
    [DllImport("libc.so.6")] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
    [DllImport("libc.so.6")] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
    [DllImport("libc.so.6")] private static extern int poll([In, Out] PollFd[] fds, uint count, int timeout);
    [DllImport("libc.so.6")] private static extern void cfmakeraw(byte[] termios);
    [DllImport("libc.so.6")] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc.so.6")] private static extern int tcsetattr(int fd, int when, byte[] termios);

    private readonly int _master;

    /// <summary>The slave's path: the port name for the driver.</summary>
    public string PortName { get; }

    public Pty()
    {
      _master = posix_openpt(ORdWr | ONoCtty);
      if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
        throw new InvalidOperationException("No pseudo-terminal: errno " + Marshal.GetLastWin32Error());
      PortName = Marshal.PtrToStringAnsi(ptsname(_master));
      // Raw bytes both ways, and the slave opened and closed once, so that the master shows
      // POLLHUP until the driver opens the port.
      var termios = new byte[128];
      tcgetattr(_master, termios);
      cfmakeraw(termios);
      tcsetattr(_master, 0, termios);
      close(open(PortName, ORdWr | ONoCtty));
    }

    /// <summary>Whether the slave end is open: the master shows no POLLHUP.</summary>
    public bool SlaveOpen
    {
      get
      {
        var fds = new[] { new PollFd { Fd = _master, Events = PollIn } };
        poll(fds, 1, 0);
        return (fds[0].Revents & PollHup) == 0;
      }
    }

    /// <summary>Reads what the slave wrote, waiting up to timeout ms; empty when nothing came.</summary>
    public byte[] Read(int timeout)
    {
      var fds = new[] { new PollFd { Fd = _master, Events = PollIn } };
      if (poll(fds, 1, timeout) <= 0 || (fds[0].Revents & PollIn) == 0)
      {
        if ((fds[0].Revents & PollHup) != 0) Thread.Sleep(Math.Min(timeout, 20));
        return new byte[0];
      }
      var buffer = new byte[4096];
      var count = (int)read(_master, buffer, (IntPtr)buffer.Length);
      Array.Resize(ref buffer, Math.Max(count, 0));
      return buffer;
    }

    public void Write(byte[] bytes)
    {
      write(_master, bytes, (IntPtr)bytes.Length);
    }

    public void Dispose()
    {
      close(_master);
    }
  }
}
