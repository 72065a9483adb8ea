// Part of the 32feet.NET stand-in: the Bluetooth devices "in range". A simulated device listens on a
// 127.0.0.1 TCP port and registers it here under its Bluetooth address; BluetoothClient.Connect then
// reaches it over that loopback socket.
using System.Collections.Generic;
using InTheHand.Net;

namespace OSStubs
{
    /// <summary>
    /// The simulated Bluetooth devices in range, by address.
    /// </summary>
    public static class SimulatedBluetoothDevices
    {
        private static readonly Dictionary<BluetoothAddress, int> _Devices = new Dictionary<BluetoothAddress, int>();

        /// <summary>
        /// Puts a device in range (or replaces the one of that address). Connections to it go to
        /// 127.0.0.1:tcpPort.
        /// </summary>
        public static void Register(BluetoothAddress address, int tcpPort)
        {
            lock (_Devices)
            {
                _Devices[address] = tcpPort;
            }
        }

        /// <summary>
        /// Takes the device out of range. Connections already made are left to the device to close.
        /// </summary>
        public static void Unregister(BluetoothAddress address)
        {
            lock (_Devices)
            {
                _Devices.Remove(address);
            }
        }

        internal static bool TryGetPort(BluetoothAddress address, out int tcpPort)
        {
            lock (_Devices)
            {
                return _Devices.TryGetValue(address, out tcpPort);
            }
        }
    }
}
