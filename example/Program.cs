/*
 * Runs the library's example on the console and returns 1 when no device turns up within 10 s,
 * else 0. The meter path stacks HID stream discovery under Minnow interface discovery, wraps the
 * first meter in an OPMDeviceHost, prints its identity, sets 1550 nm and prints up to five
 * readings at that wavelength. The SCF path identifies links from USB serial ports and a local TCP
 * port, keys them by connection string, and merges them into composite devices. From those it
 * derives microscope interfaces and their hosts. Simulated devices are attached after discovery
 * setup for SCF, but before it for the meter, and disposed last.
 */
using System;
using System.Linq;
using System.Threading;
using EVTARA.FIT.Communication.Discovery;
using EVTARA.FIT.Devices;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.FiberChek.Microscopes;
using EVTARA.FIT.SmartClassFiber;
using EVTARA.FIT.USBPowerMeter;
using Simulators;

namespace Example
{
    /// <summary>
    /// The library's example: the caller's part. It builds the discovery chain, waits for a power
    /// meter, creates its host, prints its identity, sets a wavelength and prints a few readings.
    /// With --simulate-meter it first attaches a simulated meter. With --scf (or --simulate-scf,
    /// which first starts a simulated SCF device) it finds SCF devices instead.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The TCP port of this machine that SCF devices connect in to.
        /// </summary>
        const int ScfPort = 5002;

        static int Main(string[] args)
        {
            // The SCF options win, so --simulate-meter is ignored when one of them is given.
            if (args.Contains("--scf") || args.Contains("--simulate-scf"))
                return FindScfDevices(args.Contains("--simulate-scf"));

            SimulatedMeter simulatedMeter = null;
            if (args.Contains("--simulate-meter"))
            {
                // The meter is attached before HID discovery is created, so it is already present
                // when GetAvailableItems first runs.
                simulatedMeter = new SimulatedMeter(new byte[] { 0x01, 24, 3, 15, 0x12, 0x34, 0x56 }, new Version(1, 2, 3), DeviceType.MP_60);
                // This is the same 1550 nm that the host is set to below.
                simulatedMeter.SetInputPower(1550, -7.25);
                simulatedMeter.Attach();
            }

            using (var streamDiscovery = new HIDByteStreamDiscovery(OPMHardwareIDs.All))
            {
                var interfaceDiscovery = new MinnowDeviceInterfaceDiscovery2(streamDiscovery);
                var arrived = new ManualResetEvent(false);
                // The handler is attached before the first GetAvailableItems, so a meter that
                // arrives between that check and the wait still sets the event.
                interfaceDiscovery.ItemArrived += (s, e) => arrived.Set();
                var deviceInterface = interfaceDiscovery.GetAvailableItems().FirstOrDefault();
                // The program waits only when no meter was present at once; after the 10 s timeout
                // deviceInterface stays null.
                if (deviceInterface == null && arrived.WaitOne(10000))
                    deviceInterface = interfaceDiscovery.GetAvailableItems().FirstOrDefault();
                if (deviceInterface == null)
                {
                    Console.WriteLine("No power meter found.");
                    return 1;
                }

                var host = new OPMDeviceHost(deviceInterface);
                Version firmware;
                // The firmware version comes back through the out parameter, using the default
                // timeout.
                host.GetFirmwareVersion(WaitTimeOut.Default, out firmware);
                Console.WriteLine("Model:            {0}", host.ModelInfo);
                Console.WriteLine("Serial number:    {0}", MiscUtils.ToHexString(host.SerialNumber, " "));
                Console.WriteLine("Made on:          {0:yyyy-MM-dd}", OPMDeviceHost.GetDateTimeFromSerialNumber(host.SerialNumber));
                Console.WriteLine("Hardware version: {0}", host.HardwareVersion);
                Console.WriteLine("Firmware:         {0}", firmware);
                Console.WriteLine("Unlocked:         {0}", host.IsUnlocked);

                // The wavelength is set before subscribing; the handler skips readings at any
                // other wavelength.
                host.Wavelength = 1550;
                int readingsLeft = 5;
                var done = new ManualResetEvent(false);
                host.ReadingReceived += r =>
                {
                    // The handler stays subscribed until Dispose, so this check stops printing
                    // after the fifth reading.
                    if (r.Wavelength != 1550 || readingsLeft <= 0) return;
                    Console.WriteLine("Reading:          {0:f2} dBm at {1} nm ({2})", r.Reading, r.Wavelength, r.ReadingType);
                    // The pre-decrement counts 5 down to 1 on readings one to four, and the fifth
                    // reaches 0 and releases the wait.
                    if (--readingsLeft == 0) done.Set();
                };
                // Continues after 10 s even if fewer than five readings came.
                done.WaitOne(10000);
                // The host is disposed inside the using block, so before the stream discovery, and
                // the simulated meter only after both.
                host.Dispose();
            }

            if (simulatedMeter != null)
                simulatedMeter.Dispose();
            return 0;
        }

        /// <summary>
        /// Finds SCF devices on the USB serial ports and on a TCP port of this machine, identifies
        /// each link, merges the links of each device and prints each device's identity.
        /// </summary>
        static int FindScfDevices(bool simulate)
        {
            // One COM port discovery covers the hardware IDs of every listed SCF family.
            var ids = HardwareIDs.Dolphin.Concat(HardwareIDs.Orca).Concat(HardwareIDs.Sturgeon).Concat(HardwareIDs.Tantor)
                .Concat(HardwareIDs.Pacu).Concat(HardwareIDs.Sidewinder).Concat(HardwareIDs.Viper).Concat(HardwareIDs.Raven);
            using (var usb = new COMPortStreamDiscovery(ids))
            using (var tcp = new TCPDeviceStreamDiscovery(ScfPort, "127.0.0.1"))
            {
                // Each link is keyed by its connection string, and removals are matched by that
                // key.
                var links = new DiscoveryHelper<SCFBinaryMsgStream, string>(s => s.ConnectionString);
                // Each raw discovery is wrapped so its links are identified; links present now are
                // added first, then the arrival and removal events keep the helper current.
                foreach (var identified in new[] { new SCFBinaryMsgStreamDiscovery(usb), new SCFBinaryMsgStreamDiscovery(tcp) })
                {
                    foreach (var link in identified.GetAvailableItems())
                        links.AddItem(link);
                    identified.ItemArrived += (s, e) => links.AddItem(e);
                    identified.ItemRemoved += (s, e) => links.RemoveItem(e);
                }
                // Builds composite devices from the merged links, so one device reached over both
                // USB and TCP appears once.
                var devices = new SCFCompositeStreamDiscovery(links);
                var arrived = new ManualResetEvent(false);
                // Subscribed before the simulated device is started, so its arrival sets the
                // event.
                devices.ItemArrived += (s, e) => arrived.Set();

                SimulatedScfDevice simulatedDevice = null;
                if (simulate)
                {
                    // Started after discovery is set up; it attaches over USB and also connects to
                    // ScfPort, giving one device two links.
                    simulatedDevice = new SimulatedScfDevice("FVAi-2400", "FV24000123", "3.1.4.15", HardwareIDs.Sturgeon.First());
                    simulatedDevice["LABEL"] = "C1507-FV24-0123";
                    simulatedDevice["HW_VER"] = "B2";
                    simulatedDevice.AttachUsb();
                    simulatedDevice.ConnectTcp(ScfPort);
                }

                // Waits for a device, then a little longer for its other links and other devices.
                if (!devices.GetAvailableItems().Any() && !arrived.WaitOne(10000))
                {
                    Console.WriteLine("No SCF device found.");
                    return 1;
                }
                Thread.Sleep(2000);
                // The items are cast to SCFCompositeStream here to reach the per-link streams.
                foreach (SCFCompositeStream device in devices.GetAvailableItems())
                {
                    Console.WriteLine("Serial number:    {0}", device.SerialNumber);
                    Console.WriteLine("Model:            {0} ({1}, {2} family)", device.Model, device.DeviceType, device.DeviceFamily);
                    Console.WriteLine("Firmware:         {0}", device.FirmwareVersion);
                    Console.WriteLine("Links:            {0}", SCFUtils.FormatConnectionType(device.ConnectionType));
                    // A stream is null when the device has no link of that kind.
                    if (device.USBStream != null)
                        Console.WriteLine("  USB serial port {0}", device.USBStream.ConnectionString);
                    if (device.TCPStream != null)
                        Console.WriteLine("  TCP             {0}", device.TCPStream.ConnectionString);
                }

                // The host of each microscope found: a BTMDeviceHost on a BTM interface, else a
                // DolphinDeviceHost.
                var microscopes = new DolphinDevInterfaceDiscovery(devices).GetAvailableItems()
                    .Concat(((IDiscovery<IMicroscopeDevInterface>)new OrcaDevInterfaceDiscovery(devices)).GetAvailableItems());
                // Each host is disposed in turn once its model, label, hardware version and device
                // time are printed.
                foreach (var microscope in microscopes)
                {
                    var host = microscope is OrcaBTMDevInterface ? new BTMDeviceHost((OrcaBTMDevInterface)microscope)
                        : new DolphinDeviceHost((SCFDeviceInterfaceBase)microscope);
                    int time;
                    // The device time is returned through the out parameter and printed as
                    // seconds.
                    host.GetDeviceTime(out time);
                    Console.WriteLine("{0} ({1}):", host.GetType().Name, host.Model);
                    Console.WriteLine("  Label           {0}", host.Label);
                    Console.WriteLine("  Hardware        {0}", host.GetHardwareVersion());
                    Console.WriteLine("  Device time     {0} s", time);
                    host.Dispose();
                }

                if (simulatedDevice != null)
                    simulatedDevice.Dispose();
            }
            // Also reached when devices were found but no microscopes.
            return 0;
        }
    }
}
