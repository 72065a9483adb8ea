namespace EVTARA.FIT.Devices.Firmware
{
    /// <summary>
    /// A firmware package file that hands out its files (components) by name.
    /// </summary>
    public interface IFirmwarePackage
    {
        /// <summary>
        /// The bytes of the named component, or null when the package has none by that name.
        /// '\' and '/' both separate folders in the name.
        /// </summary>
        byte[] GetComponent(string relativePath);
    }
}
