namespace EVTARA.FIT.Devices.Firmware
{
    /// <summary>
    /// Marks the info of a package that restores a device to its factory state.
    /// </summary>
    public interface IFactoryResetPackageInfo : IFirmwarePackageInfo
    {
    }
}
