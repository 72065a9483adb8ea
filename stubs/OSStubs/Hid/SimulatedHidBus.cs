// Part of the Windows HID and LibUsbDotNet stand-ins: the list of attached simulated HID devices
// that Win32Usb enumerates and opens, and whose arrivals and removals the LibUsbDotNet
// DeviceNotifier stand-in reports.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LibUsbDotNet.DeviceNotify;

namespace OSStubs
{
    /// <summary>
    /// Where simulated HID devices are plugged in and out.
    /// </summary>
    public static class SimulatedHidBus
    {
        /// <summary>
        /// The Windows HID device interface class, which ends every device path.
        /// </summary>
        internal static readonly Guid HidGuid = new Guid("4d1e55b2-f16f-11cf-88cb-001111000030");

        static readonly object _Lock = new object();
        static readonly List<SimulatedHidDevice> _Devices = new List<SimulatedHidDevice>();

        /// <summary>
        /// Raised after each Attach and Detach, on the caller's thread.
        /// </summary>
        internal static event EventHandler<DeviceNotifyEventArgs> DeviceNotify;

        /// <summary>
        /// Plugs in a device and raises the arrival notification. Its path is the first free one
        /// for the vendor and product ids, so a device plugged in again gets its old path back, as
        /// on the same USB port.
        /// </summary>
        /// <param name="inputReportLength">device to host report length, report ID included (65 for the meters)</param>
        /// <param name="outputReportLength">host to device report length, report ID included (65 for the meters)</param>
        public static SimulatedHidDevice Attach(int vendorId, int productId, short inputReportLength,
            short outputReportLength)
        {
            SimulatedHidDevice device;
            lock (_Lock)
            {
                string path;
                int slot = 0;
                do
                {
                    path = String.Format(CultureInfo.InvariantCulture,
                        @"\\?\hid#vid_{0:x4}&pid_{1:x4}#7&{0:x4}{1:x4}&0&{2:x4}#{3:B}",
                        vendorId, productId, slot++, HidGuid);
                }
                while (_Devices.Any(d => d.DevicePath == path));
                device = new SimulatedHidDevice(vendorId, productId, inputReportLength, outputReportLength, path);
                _Devices.Add(device);
            }
            Notify(device, DeviceNotifyEventType.DeviceArrival);
            return device;
        }

        /// <summary>
        /// Unplugs the device: a host read pending on it ends with an IOException, then the removal
        /// notification is raised. Detaching a device again does nothing.
        /// </summary>
        public static void Detach(SimulatedHidDevice device)
        {
            lock (_Lock)
            {
                if (!_Devices.Remove(device)) return;
            }
            device.Detach();
            Notify(device, DeviceNotifyEventType.DeviceRemoveComplete);
        }

        /// <summary>
        /// The paths of the devices attached now.
        /// </summary>
        internal static string[] GetDevicePaths()
        {
            lock (_Lock)
            {
                return _Devices.Select(d => d.DevicePath).ToArray();
            }
        }

        /// <summary>
        /// The attached device of that path (compared ignoring case, as Windows does), or null.
        /// </summary>
        internal static SimulatedHidDevice Find(string devicePath)
        {
            lock (_Lock)
            {
                return _Devices.FirstOrDefault(
                    d => String.Equals(d.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase));
            }
        }

        static void Notify(SimulatedHidDevice device, DeviceNotifyEventType eventType)
        {
            var handler = DeviceNotify;
            if (handler != null)
            {
                handler(null, new DeviceNotifyEventArgs(
                    new UsbDeviceNotifyInfo(device.VendorId, device.ProductId, device.DevicePath), eventType));
            }
        }
    }
}
