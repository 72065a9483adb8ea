using System;
using EVTARA.FIT.SST;

namespace EVTARA.FIT.Devices.Firmware
{
    /// <summary>
    /// Package metadata read from the package's info JSON. This base reads the header every
    /// package has: "SchemaVersion" (how the rest is laid out) and "Family".
    /// </summary>
    public abstract class FirmwarePackageInfoBase : IFirmwarePackageInfo
    {
        protected IPropertyMap _packageInfoJson;

        /// <summary>
        /// Keeps the map, then calls PopulateFrom, which derived classes extend.
        /// </summary>
        protected FirmwarePackageInfoBase(IPropertyMap packageInfoJson)
        {
            _packageInfoJson = packageInfoJson;
            PopulateFrom(packageInfoJson);
        }

        /// <summary>
        /// The layout version of the info JSON; 0 when absent.
        /// </summary>
        public int SchemaVersion { get; private set; }

        public FirmwareFamily Family { get; private set; }

        protected virtual void PopulateFrom(IPropertyMap packageInfoJson)
        {
            SchemaVersion = packageInfoJson.GetInt("SchemaVersion");
            Family = ReadFamily(packageInfoJson);
        }

        /// <summary>
        /// The "Family" name, case ignored; Unknown when absent or not a family name.
        /// </summary>
        internal static FirmwareFamily ReadFamily(IPropertyMap packageInfoJson)
        {
            FirmwareFamily family;
            string name = packageInfoJson.GetString("Family");
            if (name != null && Enum.TryParse(name, true, out family) && Enum.IsDefined(typeof(FirmwareFamily), family))
                return family;
            return FirmwareFamily.Unknown;
        }
    }
}
