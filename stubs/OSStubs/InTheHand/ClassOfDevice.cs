// Stand-in for 32feet.NET's InTheHand.Net.Bluetooth.ClassOfDevice (the library is not served here).
// Only the members this project calls.
namespace InTheHand.Net.Bluetooth
{
    /// <summary>
    /// The class-of-device field a Bluetooth device announces.
    /// </summary>
    public sealed class ClassOfDevice
    {
        public ClassOfDevice(uint value)
        {
            Value = value;
        }

        public uint Value { get; private set; }
    }
}
