// Stand-in plumbing, not a stand-in for one product: a Linux pseudo-terminal that carries the bytes
// between a host-side stand-in (the Windows HID device file of Win32Usb, or a serial port) and a
// simulated device.
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace OSStubs
{
    /// <summary>
    /// A pseudo-terminal in raw mode (VMIN=1, VTIME=0). The host opens <see cref="SlavePath"/>; the
    /// simulated device reads and writes the master side through <see cref="Read"/>,
    /// <see cref="ReadReport"/> and <see cref="Write"/>, which go to the file descriptor
    /// unbuffered, so one thread may read while another writes.
    /// </summary>
    public sealed class PseudoTerminal : IDisposable
    {
        #region libc

        const int O_RDWR = 2;
        const int O_NOCTTY = 0x100;         // x86-64 and arm64
        const int TCSANOW = 0;
        const int TermiosSize = 60;         // sizeof(struct termios) in glibc, x86-64 and arm64 alike
        const int VTimeOffset = 17 + 5;     // offsetof(c_cc) + VTIME
        const int VMinOffset = 17 + 6;      // offsetof(c_cc) + VMIN
        const short POLLIN = 1;
        const short POLLOUT = 4;
        const int EINTR = 4;
        const int EAGAIN = 11;

        /// <summary>
        /// How long one poll waits before looking again whether the terminal was disposed.
        /// </summary>
        const int PollMilliseconds = 100;

        [StructLayout(LayoutKind.Sequential)]
        struct PollFd
        {
            public int Fd;
            public short Events;
            public short REvents;
        }

        [DllImport("libc")]
        static extern int getpid();

        [DllImport("libc")]
        static extern int getsid(int pid);

        [DllImport("libc", SetLastError = true)]
        static extern int open(string path, int flags);

        [DllImport("libc", SetLastError = true)]
        static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        static extern int unlockpt(int fd);

        [DllImport("libc", SetLastError = true)]
        static extern int ptsname_r(int fd, byte[] buf, IntPtr buflen);

        [DllImport("libc", SetLastError = true)]
        static extern int tcgetattr(int fd, byte[] termios);

        [DllImport("libc")]
        static extern void cfmakeraw(byte[] termios);

        [DllImport("libc", SetLastError = true)]
        static extern int tcsetattr(int fd, int optionalActions, byte[] termios);

        [DllImport("libc", SetLastError = true)]
        static extern int poll(ref PollFd fds, uint nfds, int timeout);

        [DllImport("libc", SetLastError = true)]
        static extern unsafe IntPtr read(int fd, byte* buf, IntPtr count);

        [DllImport("libc", SetLastError = true)]
        static extern unsafe IntPtr write(int fd, byte* buf, IntPtr count);

        static string GetSlavePath(int masterFd)
        {
            var name = new byte[256];
            Check(ptsname_r(masterFd, name, new IntPtr(name.Length)), "ptsname_r");
            return Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
        }

        static void Check(int result, string call)
        {
            if (result != 0)
            {
                throw new IOException(call + " failed", new Win32Exception(Marshal.GetLastWin32Error()));
            }
        }

        #endregion

        /// <summary>
        /// A session leader with no controlling terminal takes the first terminal it opens as
        /// one, and gets SIGHUP (which ends it) when that terminal's master closes. Such a process
        /// first takes a terminal of its own, opened outside Mono so that nothing closes it before
        /// the process ends.
        /// </summary>
        static PseudoTerminal()
        {
            if (getsid(0) != getpid()) return;
            int master = open("/dev/ptmx", O_RDWR | O_NOCTTY);
            if (master >= 0 && grantpt(master) == 0 && unlockpt(master) == 0)
            {
                open(GetSlavePath(master), O_RDWR);
            }
        }

        readonly FileStream _master;
        readonly int _masterFd;

        /// <summary>
        /// Held open for the terminal's whole life: raw mode stays set, and the master sees no
        /// hang-up when the host closes its own handle on the slave.
        /// </summary>
        readonly FileStream _slave;

        readonly object _readLock = new object();
        readonly object _writeLock = new object();
        volatile bool _disposed;

        /// <summary>
        /// Opens /dev/ptmx, unlocks its slave and puts the slave in raw mode.
        /// </summary>
        public PseudoTerminal()
        {
            _master = new FileStream("/dev/ptmx", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            try
            {
                // Mono's file handles are the file descriptors themselves.
                _masterFd = _master.SafeFileHandle.DangerousGetHandle().ToInt32();
                Check(grantpt(_masterFd), "grantpt");
                Check(unlockpt(_masterFd), "unlockpt");
                SlavePath = GetSlavePath(_masterFd);

                _slave = new FileStream(SlavePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                int slaveFd = _slave.SafeFileHandle.DangerousGetHandle().ToInt32();
                var termios = new byte[TermiosSize];
                Check(tcgetattr(slaveFd, termios), "tcgetattr");
                cfmakeraw(termios);
                termios[VMinOffset] = 1;
                termios[VTimeOffset] = 0;
                Check(tcsetattr(slaveFd, TCSANOW, termios), "tcsetattr");
            }
            catch
            {
                if (_slave != null) _slave.Dispose();
                _master.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The path of the slave side (/dev/pts/N), which the host opens.
        /// </summary>
        public string SlavePath { get; private set; }

        /// <summary>
        /// Reads what the host wrote: waits for at least one byte and returns how many were read
        /// (at most count), or 0 once the terminal is disposed.
        /// </summary>
        public unsafe int Read(byte[] buffer, int offset, int count)
        {
            if (offset < 0 || count < 0 || offset + count > buffer.Length)
                throw new ArgumentOutOfRangeException("count");
            while (true)
            {
                lock (_readLock)
                {
                    if (!WaitFor(POLLIN)) return 0;
                    long n;
                    fixed (byte* p = buffer)
                    {
                        n = read(_masterFd, p + offset, new IntPtr(count)).ToInt64();
                    }
                    if (n > 0) return (int)n;
                    int errno = Marshal.GetLastWin32Error();
                    if (n == 0 || (errno != EINTR && errno != EAGAIN)) return 0;
                }
            }
        }

        /// <summary>
        /// Reads exactly length bytes, or returns null when the terminal is disposed first.
        /// </summary>
        public byte[] ReadReport(int length)
        {
            var report = new byte[length];
            int got = 0;
            while (got < length)
            {
                int n = Read(report, got, length - got);
                if (n == 0) return null;
                got += n;
            }
            return report;
        }

        /// <summary>
        /// Writes the bytes for the host to read, waiting while the terminal is full. Throws
        /// ObjectDisposedException when the terminal is disposed first.
        /// </summary>
        public unsafe void Write(byte[] buffer, int offset, int count)
        {
            if (offset < 0 || count < 0 || offset + count > buffer.Length)
                throw new ArgumentOutOfRangeException("count");
            lock (_writeLock)
            {
                while (count > 0)
                {
                    if (!WaitFor(POLLOUT)) throw new ObjectDisposedException(GetType().Name);
                    long n;
                    fixed (byte* p = buffer)
                    {
                        n = write(_masterFd, p + offset, new IntPtr(count)).ToInt64();
                    }
                    if (n < 0)
                    {
                        int errno = Marshal.GetLastWin32Error();
                        if (errno == EINTR || errno == EAGAIN) continue;
                        throw new IOException("write failed", new Win32Exception(errno));
                    }
                    offset += (int)n;
                    count -= (int)n;
                }
            }
        }

        /// <summary>
        /// Polls the master until it is ready for the events, or returns false once disposed. The
        /// caller holds the read or write lock, so Dispose cannot close the descriptor meanwhile.
        /// </summary>
        bool WaitFor(short events)
        {
            while (!_disposed)
            {
                var pfd = new PollFd { Fd = _masterFd, Events = events };
                int r = poll(ref pfd, 1, PollMilliseconds);
                if (r > 0) return true;
                if (r < 0 && Marshal.GetLastWin32Error() != EINTR)
                    throw new IOException("poll failed", new Win32Exception(Marshal.GetLastWin32Error()));
            }
            return false;
        }

        /// <summary>
        /// Closes both sides. A host still reading the slave gets an error (EIO) or end of file;
        /// Read and ReadReport on this side return 0 and null.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            lock (_readLock)
            {
                lock (_writeLock)
                {
                    _slave.Dispose();
                    _master.Dispose();
                }
            }
        }
    }
}
