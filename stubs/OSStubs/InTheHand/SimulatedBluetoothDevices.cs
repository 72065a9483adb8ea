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
        internal sealed class Entry
        {
            public string Name;
            public uint ClassOfDevice;
            public int Port;
        }

        private static readonly Dictionary<BluetoothAddress, Entry> _Devices = new Dictionary<BluetoothAddress, Entry>();

        /// <summary>
        /// Puts a device in range (or replaces the one of that address). Connections to it go to
        /// 127.0.0.1:tcpPort.
        /// </summary>
        public static void Register(BluetoothAddress address, string name, uint classOfDevice, int tcpPort)
        {
            lock (_Devices)
            {
                _Devices[address] = new Entry { Name = name, ClassOfDevice = classOfDevice, Port = tcpPort };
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

        internal static bool TryGet(BluetoothAddress address, out Entry entry)
        {
            lock (_Devices)
            {
                return _Devices.TryGetValue(address, out entry);
            }
        }
    }
}
