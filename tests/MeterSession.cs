/*
 * Builds the chain a caller would build. A SimulatedMeter is attached to the bus, an
 * HIDByteStreamDiscovery watches Minnow IDs, a MinnowDeviceInterfaceDiscovery2 sits over it, and
 * an OPMDeviceHost runs on the first interface found. Dispose takes the chain down again, meter
 * first. WaitFor is the polling helper the tests use for anything that arrives on another thread.
 * The assembly attribute runs tests one at a time, which the tests' Single() calls on discovery
 * lists depend on.
 */
using System;
using System.Linq;
using System.Threading;
using EVTARA.FIT.Devices;
using EVTARA.FIT.USBPowerMeter;
using Simulators;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A simulated meter on the bus and the chain a caller builds over it: HIDByteStreamDiscovery,
    /// MinnowDeviceInterfaceDiscovery2 and an OPMDeviceHost on the interface found.
    /// </summary>
    sealed class MeterSession : IDisposable
    {
        public static readonly byte[] V1Serial = { 0x01, 11, 10, 17, 0x05, 0x06, 0x07 };

        public SimulatedMeter Meter;
        public HIDByteStreamDiscovery StreamDiscovery;
        public MinnowDeviceInterfaceDiscovery2 InterfaceDiscovery;
        public OPMDeviceHost Host;

        public MeterSession(byte[] serial = null, DeviceType type = DeviceType.MP_60, bool readingsUnasked = true)
        {
            // A null serial falls back to V1Serial. Firmware is 1.2.3, and the type is MP_60
            // unless another is given.
            Meter = new SimulatedMeter(serial ?? V1Serial, new Version(1, 2, 3), type);
            // With an infinite interval, the meter sends readings only when asked.
            if (!readingsUnasked)
                Meter.ReadingIntervalMs = Timeout.Infinite;
            // Set before Attach, so the first reading already shows -10.0 at 1310.
            Meter.SetInputPower(1310, -10.0);
            Meter.Attach();
            StreamDiscovery = new HIDByteStreamDiscovery(OPMHardwareIDs.Minnow);
            InterfaceDiscovery = new MinnowDeviceInterfaceDiscovery2(StreamDiscovery);
            var deviceInterface = WaitFor(() => InterfaceDiscovery.GetAvailableItems().FirstOrDefault());
            Host = new OPMDeviceHost(deviceInterface);
            DeviceType dt;
            // The returned flag is ignored; the call queries the type once before any test uses
            // the host.
            Host.GetDeviceType(WaitTimeOut.Default, out dt);
        }

        public static T WaitFor<T>(Func<T> probe, int ms = 5000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            T value;
            // Loops while the probe gives null or default(T). For a bool probe, false means keep
            // waiting, and for an int probe 0 does, so a probe whose true answer is the default
            // cannot succeed. Polls every 20 ms and throws TimeoutException once ms (5000 by
            // default) have passed.
            while ((value = probe()) == null || value.Equals(default(T)))
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("condition not met");
                Thread.Sleep(20);
            }
            return value;
        }

        public void Dispose()
        {
            // Disposing the meter removes it from the bus. A timeout in the wait below throws out
            // of Dispose before the discovery and the host are disposed.
            Meter.Dispose();
            // The removal, raised on a pool thread, reaches this discovery and not a later one's.
            WaitFor(() => !StreamDiscovery.GetAvailableItems().Any());
            StreamDiscovery.Dispose();
            Host.Dispose();
        }
    }
}
