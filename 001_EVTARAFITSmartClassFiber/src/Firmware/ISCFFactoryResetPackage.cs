/*
 * Describes a factory-reset package: its image list, image bytes fetched by index, and a hardware
 * compatibility version, on top of the firmware package information.
 */
using EVTARA.FIT.Devices.Firmware;
using System.Collections.ObjectModel;

namespace EVTARA.FIT.SmartClassFiber.Firmware
{
    public interface ISCFFactoryResetPackage : IFirmwarePackage, ISCFFactoryResetPackageInfo, ISCFFirmwarePackageInfo, IFactoryResetPackageInfo
    {
        ReadOnlyCollection<FactoryResetImageInfo> ImageInfos { get;}
        byte[] GetImage(int index);
        int HWCompatVersion { get; }
    }
}
