// Part of the Windows USB stand-ins: the arrivals of simulated USB devices that are not HID devices
// (such as a DFU bootloader), which the WMI stand-in (stubs/SystemManagement) reports as
// Win32_USBControllerDevice creation events.
using System;
using System.Globalization;

namespace OSStubs
{
    public static class SimulatedUsbBus
    {
        /// <summary>
        /// Raised with the device instance id of each device that arrives, e.g.
        /// "USB\VID_03EB&amp;PID_2FF9\6&amp;03eb2ff9&amp;0&amp;1".
        /// </summary>
        public static event Action<string> DeviceArrived;

        public static void Arrive(int vendorId, int productId)
        {
            var handler = DeviceArrived;
            if (handler != null)
                handler(String.Format(CultureInfo.InvariantCulture, @"USB\VID_{0:X4}&PID_{1:X4}\6&{0:x4}{1:x4}&0&1",
                    vendorId, productId));
        }
    }
}
