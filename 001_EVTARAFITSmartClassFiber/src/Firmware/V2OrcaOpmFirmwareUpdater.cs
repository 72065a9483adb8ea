/*
 * Supplies the handset-specific steps of a V2 OPM firmware update: sending the handset the command
 * that reboots it into update mode, and reading the V2Opm.hex component from the firmware package
 * for conversion into hex records.
 */
using System.Collections.Generic;
using EVTARA.FIT.USBPowerMeter;

namespace EVTARA.FIT.SmartClassFiber.Firmware
{
    public class V2OrcaOpmFirmwareUpdater : V2OpmFirmwareUpdater
    {
        private OrcaHandsetDevHost _devHost;
        private ISCFFirmwarePackage _firmwarePackage;

        public V2OrcaOpmFirmwareUpdater(OrcaHandsetDevHost devHost, ISCFFirmwarePackage firmwarePackage)
        {
            _devHost = devHost;
            _firmwarePackage = firmwarePackage;
        }
        protected override void BootIntoV2FwUpdateMode()
        {
            Logger.Debug("Rebooting into V2 OPM firmware update mode...");
            _devHost.SendCommand("TWI WRITE 0x70 0x934216670045832741");
        }

        protected override IList<IntelHexRecord> GetFirmwareRecords()
        {
            byte[] firmwareData = _firmwarePackage.GetComponent("V2Opm.hex");
            return GetFirmwareRecords(firmwareData);
        }
    }
}
