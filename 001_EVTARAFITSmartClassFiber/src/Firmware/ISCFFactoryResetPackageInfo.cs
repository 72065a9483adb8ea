using EVTARA.FIT.Devices.Firmware;

namespace EVTARA.FIT.SmartClassFiber.Firmware
{
    /// <summary>
    /// The info of an SCF factory reset package: the firmware package info of its family.
    /// </summary>
    public interface ISCFFactoryResetPackageInfo : ISCFFirmwarePackageInfo, IFactoryResetPackageInfo
    {
    }
}
