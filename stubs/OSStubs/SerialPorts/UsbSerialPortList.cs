// Stand-in for the operating system's list of USB serial ports (on Windows, the COM ports Plug and Play
// lists with the USB id of the device behind each, and its arrival and removal notices). Simulated
// devices add the pseudo-terminal they serve on and remove it when they are unplugged; the port itself
// is opened for real.
using System;
using System.Collections.Generic;
using System.Linq;

namespace OSStubs
{
    /// <summary>
    /// The USB serial ports present, by port name. PortAdded and PortRemoved are raised on the thread
    /// that calls Add or Remove, after the list has changed.
    /// </summary>
    public static class UsbSerialPortList
    {
        private static readonly Dictionary<string, UsbSerialPort> _Ports = new Dictionary<string, UsbSerialPort>();

        static UsbSerialPortList()
        {
            // The ports listed are pseudo-terminals; let SerialPort open them.
            PseudoTerminalSerialPorts.Enable();
        }

        public static event EventHandler<UsbSerialPort> PortAdded;

        public static event EventHandler<UsbSerialPort> PortRemoved;

        /// <summary>
        /// Plugs in a port (replacing a port of the same name) and raises PortAdded.
        /// </summary>
        public static void Add(string portName, int vendorId, int productId)
        {
            var port = new UsbSerialPort(portName, vendorId, productId);
            lock (_Ports)
            {
                _Ports[portName] = port;
            }
            var handler = PortAdded;
            if (handler != null) handler(null, port);
        }

        /// <summary>
        /// Unplugs the port and raises PortRemoved; does nothing for a port not present.
        /// </summary>
        public static void Remove(string portName)
        {
            UsbSerialPort port;
            lock (_Ports)
            {
                if (!_Ports.TryGetValue(portName, out port)) return;
                _Ports.Remove(portName);
            }
            var handler = PortRemoved;
            if (handler != null) handler(null, port);
        }

        /// <summary>
        /// The ports present now.
        /// </summary>
        public static UsbSerialPort[] GetPorts()
        {
            lock (_Ports)
            {
                return _Ports.Values.ToArray();
            }
        }
    }
}
