// Part of the serial-port stand-in. Here a serial port is a pseudo-terminal, which has no modem lines.
// Mono's System.IO.Ports.SerialPort sets DTR and RTS when it opens a port and gives up when the kernel
// refuses the modem-line ioctl. Mono means to let pseudo-terminals through, but it excuses only EINVAL,
// and current Linux kernels answer ENOTTY ("Inappropriate ioctl for device"). Enable() points Mono's
// native set_signal at a libc function that always succeeds (abs), through mono_dllmap_insert of Mono's
// public embedding API, so that SerialPort opens a pseudo-terminal as Mono intends. Outside Mono it does
// nothing.
using System;
using System.Runtime.InteropServices;

namespace OSStubs
{
    /// <summary>
    /// Lets System.IO.Ports.SerialPort open pseudo-terminals under Mono.
    /// </summary>
    public static class PseudoTerminalSerialPorts
    {
        private static readonly object _Lock = new object();
        private static bool _Enabled;

        [DllImport("__Internal")]
        private static extern void mono_dllmap_insert(IntPtr assembly, string dll, string func, string tdll, string tfunc);

        /// <summary>
        /// Takes effect for ports opened afterwards; calling it again does nothing.
        /// </summary>
        public static void Enable()
        {
            lock (_Lock)
            {
                if (_Enabled || Type.GetType("Mono.Runtime") == null) return;
                // set_signal(fd, signal, value) fails only by returning -1; abs(fd) never does.
                mono_dllmap_insert(IntPtr.Zero, "MonoPosixHelper", "set_signal", "libc.so.6", "abs");
                // Mono takes the library of the newest matching entry for every function of the
                // library, so MonoPosixHelper's own library is put in front again for the others.
                mono_dllmap_insert(IntPtr.Zero, "MonoPosixHelper", null, "libMonoPosixHelper.so", null);
                _Enabled = true;
            }
        }
    }
}
