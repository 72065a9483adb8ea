/*
 * Drives both firmware update paths end to end against SimulatedMeter and SimulatedPowerChek. The
 * V2 path builds a V2OpmFirmwareUpdater over an OPMDeviceHost and checks the state and progress
 * callbacks, the result, and the version a fresh host reads after the final reboot. The
 * first-generation path goes through the static OPMFirmwareUpdater and its events. The PowerChek
 * case flashes through the host, then boots the meter and reflashes it with no host argument. Each
 * test takes its meter and discovery chain from MeterSession or builds them itself, and disposes
 * them on exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EVTARA.FIT.USBPowerMeter;
using Xunit;

namespace Tests
{
    /// <summary>
    /// U18: the V2 HID bootloader update; U17: the first-generation (DFU) update.
    /// </summary>
    public class FirmwareUpdateTests
    {
        /// <summary>
        /// Serial bytes the meter reports; with them the host exposes FirmwareVersionV2, which is
        /// 2.0.0 at the start of the first test and is the version the V2 update moves from.
        /// </summary>
        static readonly byte[] V2Serial = { 0x02, 0x1E, 3, 1, 5, 0x41, 0x42 };

        [Fact]
        public void U18_V2UpdateFlashesVerifiesAndReboots()
        {
            using (var session = new MeterSession(V2Serial))
            {
                var host = session.Host;
                // Precondition: the latest image, 2.1.0, is newer than the running 2.0.0, so the
                // update has something to flash.
                Assert.Equal(new Version(2, 0, 0), host.FirmwareVersionV2);
                Assert.Equal(new Version(2, 1, 0), host.LatestFirmwareVersion);

                var states = new List<V2OpmFwUpdateState>();
                var progress = new List<double>();
                using (var updater = new V2OpmFirmwareUpdater(host))
                {
                    // The callback gets a nullable progress and a state on each call. Every state
                    // is kept, but progress only when it has a value, so the checks below see the
                    // order of phases and the final fraction.
                    var result = updater.UpdateFirmware((p, s) => { states.Add(s); if (p.HasValue) progress.Add(p.Value); });
                    Assert.Equal(V2OpmFwUpdateResult.Success, result);
                    // Called before the updater is disposed; the meter then restarts and reappears
                    // on the bus with a new interface.
                    updater.FinalReboot();
                }
                // Distinct keeps first-seen order, so this checks that the phases started in this
                // order and that no other state was reported, however often each one repeated.
                Assert.Equal(new[] { V2OpmFwUpdateState.BootingIntoFwUpdMode, V2OpmFwUpdateState.ErasingFlash,
                    V2OpmFwUpdateState.WritingFlash }, states.Distinct().ToArray());
                // The last progress value reported is the whole, 1.0.
                Assert.Equal(1.0, progress.Last());

                // WaitFor keeps polling while FirstOrDefault gives null, for up to ten seconds,
                // until the rebooted meter is listed again.
                var devInterface = MeterSession.WaitFor(() => session.InterfaceDiscovery.GetAvailableItems().FirstOrDefault(), 10000);
                // No using covers this host, so it is disposed by hand below.
                var newHost = new OPMDeviceHost(devInterface);
                Assert.Equal(new Version(2, 1, 0), newHost.FirmwareVersionV2);
                newHost.Dispose();
            }
        }

        [Fact]
        public void U17_DfuUpdateFlashesTheLatestImageAndReconnects()
        {
            // Default session: V1 serial and firmware 1.2.3, so the update moves the meter to
            // 1.2.5.
            using (var session = new MeterSession())
            {
                var host = session.Host;
                var devInterface = session.InterfaceDiscovery.GetAvailableItems().Single();
                Version firmware;
                // The host must read the running firmware before the update starts.
                Assert.True(host.GetFirmwareVersion(EVTARA.FIT.Devices.WaitTimeOut.Default, out firmware));
                Assert.Equal(new Version(1, 2, 5), host.LatestFirmwareVersion);
                var events = new List<string>();
                Action<System.Threading.ManualResetEvent> started = e => events.Add("started");
                Action bootComplete = () => events.Add("boot");
                Action<OPMFirmwareResult> complete = r => events.Add("complete " + r);
                // These events are static, so the handlers are removed in finally; left attached,
                // they would fire during any later update in the same run.
                OPMFirmwareUpdater.FirmwareUpdateStarted += started;
                OPMFirmwareUpdater.FirmwareBootComplete += bootComplete;
                OPMFirmwareUpdater.FirmwareUpdateComplete += complete;
                try
                {
                    Assert.Equal(OPMFirmwareResult.Success, OPMFirmwareUpdater.UpdateFirmware(host));
                }
                finally
                {
                    OPMFirmwareUpdater.FirmwareUpdateStarted -= started;
                    OPMFirmwareUpdater.FirmwareBootComplete -= bootComplete;
                    OPMFirmwareUpdater.FirmwareUpdateComplete -= complete;
                }
                // Each event fires once, in this order, and the completion handler receives
                // Success.
                Assert.Equal(new[] { "started", "boot", "complete Success" }, events);
                Assert.Equal(new Version(1, 2, 5), host.FirmwareVersion);
                // The same interface object is listed before and after the update and the host is
                // still connected, so the DFU path reconnects the existing interface.
                Assert.Same(devInterface, session.InterfaceDiscovery.GetAvailableItems().Single());
                Assert.True(host.IsConnected);
            }
        }

        [Fact]
        public void U17_PowerChekIsReflashedWithDfuProgrammer()
        {
            // A PowerChek reached over USB only, starting at firmware 2.1.0.
            using (var meter = new Simulators.SimulatedPowerChek(0x1A2B3C4D, new Version(2, 1, 0), 0x0010600A1B2F))
            using (var usb = new HIDByteStreamDiscovery(OPMHardwareIDs.PowerChek))
            {
                meter.Attach();
                // Waits until the USB discovery lists the meter's stream before the chain is built
                // over it.
                MeterSession.WaitFor(() => usb.GetAvailableItems().FirstOrDefault());
                var interfaces = new PCKDeviceInterfaceDiscovery(new PowerChekCompositeStreamDiscovery(usb));
                var host = new PowerChekDeviceHost(interfaces.GetAvailableItems().Single());
                DeviceType type;
                // The host must answer a device type request before the update starts.
                Assert.True(host.GetDeviceType(EVTARA.FIT.Devices.WaitTimeOut.Default, out type));
                // An update through the host flashes with the same tool and leaves no image behind.
                var files = Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp");
                Assert.Equal(OPMFirmwareResult.Success, OPMFirmwareUpdater.UpdateFirmware(host));
                // Only temp files that appeared during the update are checked. A file whose text
                // starts with ':' would be an Intel HEX image, since every record in that format
                // begins with that character.
                Assert.DoesNotContain(Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp").Except(files),
                    f => File.ReadAllText(f).StartsWith(":"));
                host.BootDevice();
                // BootDevice takes the meter off the bus; the reflash below is then started with
                // no host argument.
                MeterSession.WaitFor(() => !meter.IsAttached);
                System.Threading.Thread.Sleep(300);

                Assert.Equal(OPMFirmwareResult.Success, OPMFirmwareUpdater.ReflashPowerChek());
                MeterSession.WaitFor(() => meter.IsAttached);
                // After the reflash the meter reports 3.0.2, which differs from the 2.1.0 it
                // started with.
                Assert.Equal(new Version(3, 0, 2), meter.FirmwareVersion);
            }
        }

        [Fact]
        public void U18_CorruptedWriteFailsTheVerify()
        {
            using (var session = new MeterSession(V2Serial))
            {
                // Same precondition as the first test: an image newer than the running 2.0.0 is
                // available.
                Assert.Equal(new Version(2, 1, 0), session.Host.LatestFirmwareVersion);
                // The meter damages the next write it receives. The result then names the verify
                // step, not the write.
                session.Meter.CorruptNextWrite = true;
                using (var updater = new V2OpmFirmwareUpdater(session.Host))
                    Assert.Equal(V2OpmFwUpdateResult.VerifyFlashFailed, updater.UpdateFirmware((p, s) => { }));
            }
        }
    }
}
