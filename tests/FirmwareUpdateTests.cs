using System;
using System.Collections.Generic;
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
        static readonly byte[] V2Serial = { 0x02, 0x1E, 3, 1, 5, 0x41, 0x42 };

        [Fact]
        public void U18_V2UpdateFlashesVerifiesAndReboots()
        {
            using (var session = new MeterSession(V2Serial))
            {
                var host = session.Host;
                Assert.Equal(new Version(2, 0, 0), host.FirmwareVersionV2);
                Assert.Equal(new Version(2, 1, 0), host.LatestFirmwareVersion);

                var states = new List<V2OpmFwUpdateState>();
                var progress = new List<double>();
                using (var updater = new V2OpmFirmwareUpdater(host))
                {
                    var result = updater.UpdateFirmware((p, s) => { states.Add(s); if (p.HasValue) progress.Add(p.Value); });
                    Assert.Equal(V2OpmFwUpdateResult.Success, result);
                    updater.FinalReboot();
                }
                Assert.Equal(new[] { V2OpmFwUpdateState.BootingIntoFwUpdMode, V2OpmFwUpdateState.ErasingFlash,
                    V2OpmFwUpdateState.WritingFlash }, states.Distinct().ToArray());
                Assert.Equal(1.0, progress.Last());

                var devInterface = MeterSession.WaitFor(() => session.InterfaceDiscovery.GetAvailableItems().FirstOrDefault(), 10000);
                var newHost = new OPMDeviceHost(devInterface);
                Assert.Equal(new Version(2, 1, 0), newHost.FirmwareVersionV2);
                newHost.Dispose();
            }
        }

        [Fact]
        public void U18_CorruptedWriteFailsTheVerify()
        {
            using (var session = new MeterSession(V2Serial))
            {
                Assert.Equal(new Version(2, 1, 0), session.Host.LatestFirmwareVersion);
                session.Meter.CorruptNextWrite = true;
                using (var updater = new V2OpmFirmwareUpdater(session.Host))
                    Assert.Equal(V2OpmFwUpdateResult.VerifyFlashFailed, updater.UpdateFirmware((p, s) => { }));
            }
        }
    }
}
