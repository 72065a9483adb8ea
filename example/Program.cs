using System;
using System.Linq;
using System.Threading;
using EVTARA.FIT.Devices;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.USBPowerMeter;
using Simulators;

namespace Example
{
    /// <summary>
    /// The library's example: the caller's part. It builds the discovery chain, waits for a power
    /// meter, creates its host, prints its identity, sets a wavelength and prints a few readings.
    /// With --simulate-meter it first attaches a simulated meter.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            SimulatedMeter simulatedMeter = null;
            if (args.Contains("--simulate-meter"))
            {
                simulatedMeter = new SimulatedMeter(new byte[] { 0x01, 24, 3, 15, 0x12, 0x34, 0x56 }, new Version(1, 2, 3), DeviceType.MP_60);
                simulatedMeter.SetInputPower(1550, -7.25);
                simulatedMeter.Attach();
            }

            using (var streamDiscovery = new HIDByteStreamDiscovery(OPMHardwareIDs.All))
            {
                var interfaceDiscovery = new MinnowDeviceInterfaceDiscovery2(streamDiscovery);
                var arrived = new ManualResetEvent(false);
                interfaceDiscovery.ItemArrived += (s, e) => arrived.Set();
                var deviceInterface = interfaceDiscovery.GetAvailableItems().FirstOrDefault();
                if (deviceInterface == null && arrived.WaitOne(10000))
                    deviceInterface = interfaceDiscovery.GetAvailableItems().FirstOrDefault();
                if (deviceInterface == null)
                {
                    Console.WriteLine("No power meter found.");
                    return 1;
                }

                var host = new OPMDeviceHost(deviceInterface);
                Version firmware;
                host.GetFirmwareVersion(WaitTimeOut.Default, out firmware);
                Console.WriteLine("Model:            {0}", host.ModelInfo);
                Console.WriteLine("Serial number:    {0}", MiscUtils.ToHexString(host.SerialNumber, " "));
                Console.WriteLine("Made on:          {0:yyyy-MM-dd}", OPMDeviceHost.GetDateTimeFromSerialNumber(host.SerialNumber));
                Console.WriteLine("Hardware version: {0}", host.HardwareVersion);
                Console.WriteLine("Firmware:         {0}", firmware);
                Console.WriteLine("Unlocked:         {0}", host.IsUnlocked);

                host.Wavelength = 1550;
                int readingsLeft = 5;
                var done = new ManualResetEvent(false);
                host.ReadingReceived += r =>
                {
                    if (r.Wavelength != 1550 || readingsLeft <= 0) return;
                    Console.WriteLine("Reading:          {0:f2} dBm at {1} nm ({2})", r.Reading, r.Wavelength, r.ReadingType);
                    if (--readingsLeft == 0) done.Set();
                };
                done.WaitOne(10000);
                host.Dispose();
            }

            if (simulatedMeter != null)
                simulatedMeter.Dispose();
            return 0;
        }
    }
}
