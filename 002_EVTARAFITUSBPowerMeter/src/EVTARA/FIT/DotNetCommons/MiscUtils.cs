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
        public static string ToHexString(byte[] bytes, string separator = null)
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

        #region - Parsing -

        /// <summary>
        /// The integer the text holds (invariant culture), or <paramref name="defaultValue"/> when
        /// it holds none.
        /// </summary>
        public static int TryParseInt(this string text, int defaultValue)
        {
            int value;
            return Int32.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        /// <summary>
        /// The long integer the text holds (invariant culture), or <paramref name="defaultValue"/>.
        /// </summary>
        public static long TryParseLong(this string text, long defaultValue)
        {
            long value;
            return Int64.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        /// <summary>
        /// The hexadecimal integer the text holds, with or without a leading "0x", or
        /// <paramref name="defaultValue"/>. Eight digits with the top bit set give a negative value.
        /// </summary>
        public static int TryParseHexInt(this string text, int defaultValue)
        {
            if (text == null)
                return defaultValue;
            text = text.Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(2);
            int value;
            return Int32.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        /// <summary>
        /// The number the text holds ('.' as the decimal separator), or
        /// <paramref name="defaultValue"/>.
        /// </summary>
        public static double TryParseDouble(this string text, double defaultValue)
        {
            double value;
            return Double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        /// <summary>
        /// True or false for "true"/"false" in any case, or for an integer (0 is false, any other
        /// is true); otherwise <paramref name="defaultValue"/>.
        /// </summary>
        public static bool TryParseBool(this string text, bool defaultValue)
        {
            bool value;
            if (Boolean.TryParse(text, out value))
                return value;
            int number;
            if (Int32.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                return number != 0;
            return defaultValue;
        }

        /// <summary>
        /// The version the text holds ("major.minor[.build[.revision]]"), or
        /// <paramref name="defaultValue"/>.
        /// </summary>
        public static Version TryParseVersion(this string text, Version defaultValue = null)
        {
            Version value;
            return text != null && Version.TryParse(text.Trim(), out value) ? value : defaultValue;
        }

        /// <summary>
        /// The member of <typeparamref name="T"/> the text names (or whose number it holds), or
        /// the default of <typeparamref name="T"/>.
        /// </summary>
        public static T TryParseEnum<T>(this string text, bool ignoreCase) where T : struct
        {
            T value;
            return Enum.TryParse(text, ignoreCase, out value) ? value : default(T);
        }

        #endregion

        #region - Strings and Objects -

        public static bool IsNullOrEmpty(this string text)
        {
            return String.IsNullOrEmpty(text);
        }

        public static bool IsNullOrWhiteSpace(this string text)
        {
            return String.IsNullOrWhiteSpace(text);
        }

        /// <summary>
        /// True when both are null or they differ only in letter case (ordinal comparison).
        /// </summary>
        public static bool EqualsIgnoreCase(this string text, string other)
        {
            return String.Equals(text, other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The object as a <typeparamref name="T"/>; throws InvalidCastException when it is not one.
        /// </summary>
        public static T Cast<T>(object obj)
        {
            return (T)obj;
        }

        /// <summary>
        /// 1 January 1970, 00:00: the start of the seconds counts devices report (RTC EPOCH). The
        /// kind is Unspecified, as the device clock keeps the local time it was set to.
        /// </summary>
        public static readonly DateTime EpochTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);

        #endregion

        public static string ToInvariantString(this object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
