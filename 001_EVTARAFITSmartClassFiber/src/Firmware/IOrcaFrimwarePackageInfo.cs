/*
 * Adds the V2 OPM firmware version to the SCF package information contract.
 */
using System;
using EVTARA.FIT.Devices.Firmware;


namespace EVTARA.FIT.SmartClassFiber.Firmware
{
    public interface IOrcaFrimwarePackageInfo : ISCFFirmwarePackageInfo
    {
        Version V2OpmFirmwareVersion { get; }
    }
}
