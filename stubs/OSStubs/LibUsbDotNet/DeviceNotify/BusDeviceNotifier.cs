// Part of the LibUsbDotNet stand-in: the notifier that DeviceNotifier.OpenDeviceNotifier hands out.
using System;
using OSStubs;

namespace LibUsbDotNet.DeviceNotify
{
    /// <summary>
    /// Passes on the arrivals and removals of <see cref="SimulatedHidBus"/>, on the thread that
    /// attaches or detaches the device.
    /// </summary>
    internal class BusDeviceNotifier : IDeviceNotifier
    {
        public BusDeviceNotifier()
        {
            SimulatedHidBus.DeviceNotify += bus_DeviceNotify;
        }

        public event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;

        void bus_DeviceNotify(object sender, DeviceNotifyEventArgs e)
        {
            var handler = OnDeviceNotify;
            if (handler != null) handler(this, e);
        }
    }
}
