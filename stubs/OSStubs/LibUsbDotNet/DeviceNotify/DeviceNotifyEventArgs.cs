// Stands in for LibUsbDotNet's DeviceNotifyEventArgs (the package is not served here).
using System;

namespace LibUsbDotNet.DeviceNotify
{
    /// <summary>
    /// A device arrival or removal.
    /// </summary>
    public class DeviceNotifyEventArgs : EventArgs
    {
        internal DeviceNotifyEventArgs(UsbDeviceNotifyInfo device, DeviceNotifyEventType eventType)
        {
            Device = device;
            EventType = eventType;
        }

        public UsbDeviceNotifyInfo Device { get; private set; }

        public DeviceNotifyEventType EventType { get; private set; }
    }
}
