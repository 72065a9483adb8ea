// Stand-in for 32feet.NET's InTheHand.Net.BluetoothAddress (the library is not served here).
// Only the members this project calls.
using System;
using System.Globalization;

namespace InTheHand.Net
{
    /// <summary>
    /// A 48-bit Bluetooth device address.
    /// </summary>
    public sealed class BluetoothAddress : IEquatable<BluetoothAddress>
    {
        private readonly long _address;

        public BluetoothAddress(long address)
        {
            _address = address & 0xFFFFFFFFFFFFL;
        }

        public bool Equals(BluetoothAddress other)
        {
            return other != null && other._address == _address;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as BluetoothAddress);
        }

        public override int GetHashCode()
        {
            return _address.GetHashCode();
        }

        /// <summary>
        /// The address as 12 upper-case hex digits without separators, e.g. "0010600A1B2C".
        /// </summary>
        public override string ToString()
        {
            return _address.ToString("X12", CultureInfo.InvariantCulture);
        }
    }
}
