using Devices = EVTARA.FIT.Devices;
using EVTARA.FIT.DotNetCommons.Collections;

namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// Provides lists of hardware ids of the SCF device families, the counterpart of
    /// OPMHardwareIDs for the power meters. COMPortStreamDiscovery finds a family's devices on the
    /// USB serial ports by these ids, and SCFUtils.GetDeviceFamily maps an id back to its family.
    /// </summary>
    /// <remarks>
    /// The vendor id is the one the power meters use (OPMHardwareIDs.PowerChek). The product ids
    /// here are this project's own, one per list, and the simulated SCF devices enumerate
    /// with them.
    /// </remarks>
    public static class HardwareIDs
    {
        private const int VendorID = 0x158E;

        /// <summary>
        /// The vendor-ids/product-ids of the Dolphin family (P5000i probes).
        /// </summary>
        public static readonly ReadOnlyArray<Devices.HardwareID> Dolphin = Make(0x0A01);

        /// <summary>
        /// The vendor-ids/product-ids of the Orca family (HD4i and OLP-82 handsets).
        /// </summary>
        public static readonly ReadOnlyArray<Devices.HardwareID> Orca = Make(0x0A02);

        /// <summary>
        /// The vendor-ids/product-ids of the Sturgeon family (FVAi and FVDi handsets).
        /// </summary>
        public static readonly ReadOnlyArray<Devices.HardwareID> Sturgeon = Make(0x0A03);

        /// <summary>
        /// The vendor-ids/product-ids of the Tantor family (FiberChek).
        /// </summary>
        public static readonly ReadOnlyArray<Devices.HardwareID> Tantor = Make(0x0A04);

        /// <summary>
        /// The vendor-ids/product-ids of the Pacu family.
        /// </summary>
        public static readonly ReadOnlyArray<Devices.HardwareID> Pacu = Make(0x0A05);

        /// <summary>
        /// The vendor-ids/product-ids of the Sidewinder.
        /// </summary>
        public static readonly ReadOnlyArray<Devices.HardwareID> Sidewinder = Make(0x0A06);

        /// <summary>
        /// The vendor-ids/product-ids of the Viper, which reports itself as a Sidewinder; its id
        /// tells it apart (SCFUtils.PopulateDeviceInfo).
        /// </summary>
        public static readonly ReadOnlyArray<Devices.HardwareID> Viper = Make(0x0A07);

        /// <summary>
        /// The vendor-ids/product-ids of the Raven family.
        /// </summary>
        public static readonly ReadOnlyArray<Devices.HardwareID> Raven = Make(0x0A08);

        private static ReadOnlyArray<Devices.HardwareID> Make(int productID)
        {
            return new ReadOnlyArray<Devices.HardwareID>(
                new Devices.HardwareID[] {
                    new Devices.HardwareID(VendorID, productID),
                }, true);
        }
    }
}
