// Stands in for LibUsbDotNet's DeviceNotifier (the package is not served here). Its notifications
// come from the devices attached to and detached from OSStubs.SimulatedHidBus.
namespace LibUsbDotNet.DeviceNotify
{
    public static class DeviceNotifier
    {
        /// <summary>
        /// Returns a new notifier. It lives as long as the process, as a real one lives as long
        /// as its window.
        /// </summary>
        public static IDeviceNotifier OpenDeviceNotifier()
        {
            return new BusDeviceNotifier();
        }
    }
}
