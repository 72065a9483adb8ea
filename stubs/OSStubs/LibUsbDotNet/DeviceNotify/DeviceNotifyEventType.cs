// Stands in for LibUsbDotNet's DeviceNotifyEventType (the package is not served here).
namespace LibUsbDotNet.DeviceNotify
{
    /// <summary>
    /// The kind of a device notification. The values are the Windows DBT_ codes.
    /// </summary>
    public enum DeviceNotifyEventType
    {
        DeviceArrival = 0x8000,
        DeviceRemoveComplete = 0x8004
    }
}
