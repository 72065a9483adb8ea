using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// A USB vendor and product id pair.
    /// </summary>
    public sealed class HardwareID : IEquatable<HardwareID>
    {
        private static readonly Regex TextForm = new Regex(@"^VID_([0-9A-F]{1,4})&PID_([0-9A-F]{1,4})$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// The id 0000:0000, which no device has.
        /// </summary>
        public HardwareID()
        {
        }

        public HardwareID(int vendorID, int productID)
        {
            VendorID = vendorID;
            ProductID = productID;
        }

        public int VendorID { get; private set; }

        public int ProductID { get; private set; }

        /// <summary>
        /// Reads an id in the form <see cref="ToString"/> writes, "VID_158E&amp;PID_2022" (hex,
        /// any case). On success the id is stored in <paramref name="hardwareID"/>; otherwise it is
        /// left as it was and false is returned.
        /// </summary>
        public static bool TryParse(string text, ref HardwareID hardwareID)
        {
            Match match = text == null ? null : TextForm.Match(text);
            if (match == null || !match.Success)
                return false;

            hardwareID = new HardwareID(
                int.Parse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                int.Parse(match.Groups[2].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            return true;
        }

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
