namespace EVTARA.FIT.Devices.Firmware
{
    /// <summary>
    /// The firmware line a package is built for, and the line a device runs (SCFUtils maps device
    /// types onto it). A package names it under "Family" in its info entry.
    /// </summary>
    public enum FirmwareFamily
    {
        Unknown,
        Dolphin,
        /// <summary>
        /// P5000i is the product the Dolphin firmware runs on (Dolphin, Bufeo and Boto probes), so
        /// a P5000i package and a Dolphin device are one family.
        /// </summary>
        P5000i = Dolphin,
        Orca,
        Sturgeon,
        Sturgeon_2,
        Tantor,
        Sidewinder,
        Pacu
    }
}
