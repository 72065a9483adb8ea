// Stand-in for 32feet.NET's InTheHand.Net.Bluetooth.BluetoothService (the library is not served here).
// Only the members this project calls.
using System;

namespace InTheHand.Net.Bluetooth
{
    /// <summary>
    /// Service class ids of Bluetooth profiles.
    /// </summary>
    public static class BluetoothService
    {
        /// <summary>
        /// The Serial Port Profile (RFCOMM), 00001101-0000-1000-8000-00805F9B34FB.
        /// </summary>
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }
}
