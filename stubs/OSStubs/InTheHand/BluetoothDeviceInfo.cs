// Stand-in for 32feet.NET's InTheHand.Net.Sockets.BluetoothDeviceInfo (the library is not served here).
// Only the members this project calls. Name and class of device come from SimulatedBluetoothDevices.
using InTheHand.Net.Bluetooth;
using OSStubs;

namespace InTheHand.Net.Sockets
{
    /// <summary>
    /// Describes a remote Bluetooth device.
    /// </summary>
    public class BluetoothDeviceInfo
    {
        public BluetoothDeviceInfo(BluetoothAddress address)
        {
            DeviceAddress = address;
        }

        public BluetoothAddress DeviceAddress { get; private set; }

        /// <summary>
        /// The name the device announces, or its address when no such device is in range.
        /// </summary>
        public string DeviceName
        {
            get
            {
                SimulatedBluetoothDevices.Entry entry;
                return SimulatedBluetoothDevices.TryGet(DeviceAddress, out entry) ? entry.Name : DeviceAddress.ToString();
            }
        }

        /// <summary>
        /// The class of device the device announces, or 0 when no such device is in range.
        /// </summary>
        public ClassOfDevice ClassOfDevice
        {
            get
            {
                SimulatedBluetoothDevices.Entry entry;
                return new ClassOfDevice(SimulatedBluetoothDevices.TryGet(DeviceAddress, out entry) ? entry.ClassOfDevice : 0);
            }
        }
    }
}
