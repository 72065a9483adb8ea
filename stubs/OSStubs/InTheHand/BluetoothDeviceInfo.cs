// Stand-in for 32feet.NET's InTheHand.Net.Sockets.BluetoothDeviceInfo (the library is not served here).
// Only the members this project calls.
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
    }
}
