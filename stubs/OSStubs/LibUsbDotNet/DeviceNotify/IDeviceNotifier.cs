// Stands in for LibUsbDotNet's IDeviceNotifier (the package is not served here).
using System;

namespace LibUsbDotNet.DeviceNotify
{
    /// <summary>
    /// Raises a notification for each USB device arrival and removal.
    /// </summary>
    public interface IDeviceNotifier
    {
        event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;
    }
}
