using EVTARA.FIT.Devices.Firmware;

namespace EVTARA.FIT.SmartClassFiber.Firmware
{
    /// <summary>
    /// A P5000i factory reset package: a P5000i firmware package whose hex is flashed before the
    /// device is told to finalize the reset.
    /// </summary>
    public interface IP5000iFactoryResetPackage : IP5000iFirmwarePackage, IFactoryResetPackageInfo
    {
    }
}
