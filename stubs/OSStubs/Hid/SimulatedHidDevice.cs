// Part of the Windows HID stand-in (see Win32Usb): one simulated HID device attached to
// SimulatedHidBus, as the simulated device's code sees it.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace OSStubs
{
    /// <summary>
    /// A HID device on <see cref="SimulatedHidBus"/>. The host opens <see cref="DevicePath"/> with
    /// Win32Usb.CreateFile; each open gets a fresh <see cref="PseudoTerminal"/>, whose master side
    /// <see cref="ReadReport"/> and <see cref="WriteReport"/> use. As on Windows, the device opens
    /// for one handle at a time, reports sent while no host has it open are dropped, and closing
    /// the handle ends the host's pending read.
    /// </summary>
    public sealed class SimulatedHidDevice
    {
        const int O_PATH = 0x200000; // x86-64 and arm64

        [DllImport("libc", SetLastError = true)]
        static extern int open(string path, int flags);

        [DllImport("libc", SetLastError = true)]
        static extern int dup2(int oldFd, int newFd);

        [DllImport("libc", SetLastError = true)]
        static extern int close(int fd);

        readonly object _lock = new object();
        PseudoTerminal _terminal;
        FileStream _hostFile;
        bool _attached = true;

        internal SimulatedHidDevice(int vendorId, int productId, short inputReportLength,
            short outputReportLength, string devicePath)
        {
            VendorId = vendorId;
            ProductId = productId;
            InputReportLength = inputReportLength;
            OutputReportLength = outputReportLength;
            DevicePath = devicePath;
        }

        public int VendorId { get; private set; }

        public int ProductId { get; private set; }

        /// <summary>
        /// The length of a report to the host, report ID byte included.
        /// </summary>
        public short InputReportLength { get; private set; }

        /// <summary>
        /// The length of a report from the host, report ID byte included.
        /// </summary>
        public short OutputReportLength { get; private set; }

        /// <summary>
        /// The Windows device interface path, e.g.
        /// <c>\\?\hid#vid_03eb&amp;pid_2013#7&amp;03eb2013&amp;0&amp;0000#{4d1e55b2-f16f-11cf-88cb-001111000030}</c>.
        /// </summary>
        public string DevicePath { get; private set; }

        /// <summary>
        /// Waits for the next report the host writes and returns it whole (OutputReportLength bytes,
        /// byte 0 the report ID). Waits through times when no host has the device open. Returns
        /// null once the device is detached.
        /// </summary>
        public byte[] ReadReport()
        {
            while (true)
            {
                PseudoTerminal terminal;
                lock (_lock)
                {
                    while (_attached && _terminal == null) Monitor.Wait(_lock);
                    if (!_attached) return null;
                    terminal = _terminal;
                }
                // null when the host closed meanwhile: wait for the next open.
                var report = terminal.ReadReport(OutputReportLength);
                if (report != null) return report;
            }
        }

        /// <summary>
        /// Sends a report to the host: byte 0 is the report ID, and a shorter report is padded with
        /// zeros to InputReportLength. Returns false, dropping the report, when no host has the
        /// device open.
        /// </summary>
        public bool WriteReport(byte[] report)
        {
            PseudoTerminal terminal;
            lock (_lock)
            {
                terminal = _terminal;
            }
            if (terminal == null) return false;
            var whole = new byte[InputReportLength];
            Array.Copy(report, whole, report.Length);
            try
            {
                terminal.Write(whole, 0, whole.Length);
                return true;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Opens the device for the host: a new pseudo-terminal, and the host's file on its slave.
        /// Returns null when the device is detached or already open.
        /// </summary>
        internal FileStream Open()
        {
            lock (_lock)
            {
                if (!_attached || _terminal != null) return null;
                var terminal = new PseudoTerminal();
                try
                {
                    _hostFile = new FileStream(terminal.SlavePath, FileMode.Open, FileAccess.ReadWrite,
                        FileShare.ReadWrite);
                }
                catch
                {
                    terminal.Dispose();
                    throw;
                }
                _terminal = terminal;
                Monitor.PulseAll(_lock);
                return _hostFile;
            }
        }

        /// <summary>
        /// Closes the host's file and its pseudo-terminal. A host read still pending ends with an
        /// IOException.
        /// </summary>
        internal void Close()
        {
            lock (_lock)
            {
                if (_terminal == null) return;
                _hostFile.Dispose();
                _terminal.Dispose();
                _hostFile = null;
                _terminal = null;
            }
        }

        /// <summary>
        /// Marks the device gone: ReadReport returns null, and the host's reads and writes fail
        /// with an IOException, as a removed device's do on Windows (a hung-up terminal would read
        /// end of file instead). The host's handle stays open until it closes it.
        /// </summary>
        internal void Detach()
        {
            lock (_lock)
            {
                _attached = false;
                Monitor.PulseAll(_lock);
                if (_terminal == null) return;

                // The host's descriptor is swapped for one that can neither read nor write; a read
                // already pending ends when the terminal closes.
                int hostFd = _hostFile.SafeFileHandle.DangerousGetHandle().ToInt32();
                int pathFd = open("/", O_PATH);
                if (pathFd >= 0)
                {
                    dup2(pathFd, hostFd);
                    close(pathFd);
                }
                _terminal.Dispose();
            }
        }
    }
}
