namespace EVTARA.FIT.Devices.Firmware
{
    /// <summary>
    /// What every firmware package tells about itself.
    /// </summary>
    public interface IFirmwarePackageInfo
    {
        /// <summary>
        /// The firmware line the package is for; Unknown when the package does not say.
        /// </summary>
        FirmwareFamily Family { get; }
    }
}
