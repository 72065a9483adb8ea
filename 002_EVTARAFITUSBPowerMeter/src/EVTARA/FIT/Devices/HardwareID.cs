using System;
using System.Globalization;

namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// A USB vendor and product id pair.
    /// </summary>
    public sealed class HardwareID : IEquatable<HardwareID>
    {
        public HardwareID(int vendorID, int productID)
        {
            VendorID = vendorID;
            ProductID = productID;
        }

        public int VendorID { get; private set; }

        public int ProductID { get; private set; }

        public bool Equals(HardwareID other)
        {
            return other != null && other.VendorID == VendorID && other.ProductID == ProductID;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as HardwareID);
        }

        public override int GetHashCode()
        {
            return (VendorID << 16) ^ ProductID;
        }

        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture, "VID_{0:X4}&PID_{1:X4}", VendorID, ProductID);
        }
    }
}
