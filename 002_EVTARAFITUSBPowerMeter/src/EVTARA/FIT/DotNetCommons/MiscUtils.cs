using System;
using System.Globalization;
using System.Text;

namespace EVTARA.FIT.DotNetCommons
{
    /// <summary>
    /// Small helpers shared by the libraries.
    /// </summary>
    public static class MiscUtils
    {
        /// <summary>
        /// The hash code of the object, or 0 for null.
        /// </summary>
        public static int TryGetHashCode(object obj)
        {
            return obj == null ? 0 : obj.GetHashCode();
        }

        public static bool IsNaN(double value)
        {
            return Double.IsNaN(value);
        }

        /// <summary>
        /// Two hex digits a byte, joined by the separator (none when null).
        /// </summary>
        public static string ToHexString(byte[] bytes, string separator)
        {
            if (bytes == null) return String.Empty;
            var sb = new StringBuilder(bytes.Length * 3);
            for (int i = 0; i < bytes.Length; i++)
            {
                if (i > 0 && separator != null) sb.Append(separator);
                sb.Append(bytes[i].ToString("X2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        public static string ToInvariantString(this int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToInvariantString(this object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
