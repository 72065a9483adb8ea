using System.Linq;
using Devices = EVTARA.FIT.Devices;
using EVTARA.FIT.DotNetCommons.Collections;
namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// Provides lists of hardware ids for the OPM family 
    /// </summary>
    public static class OPMHardwareIDs
    {
        /// <summary>
        /// The vendor-ids/product-ids for the PowerChek 5.
        /// </summary>
        public static readonly ReadOnlyArray<Devices.HardwareID> PowerChek =
            new ReadOnlyArray<Devices.HardwareID>(
                new Devices.HardwareID[] {
                    new Devices.HardwareID(0x158E,0x2022),
                }, true);

        /// <summary>
        /// The vendor-ids/product-ids for the Minnow.
        /// </summary>
        public static readonly ReadOnlyArray<Devices.HardwareID> Minnow =
             new ReadOnlyArray<Devices.HardwareID>(
                new Devices.HardwareID[] {
                    new Devices.HardwareID(0x03EB,0x2013),
                    new Devices.HardwareID(0x03EB,0x2FED),
                }, true);

        /// <summary>
        /// Gets the vendor-ids/product-ids of all known devices
        /// </summary>
        public static readonly ReadOnlyArray<Devices.HardwareID> All = new ReadOnlyArray<Devices.HardwareID>(PowerChek.Concat(Minnow), true);
    }
}
