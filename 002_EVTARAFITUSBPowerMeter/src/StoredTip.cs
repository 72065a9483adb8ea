/*
 * A named tip offset whose name is validated in the constructor, with equality based on name and
 * offset.
 */
using System;

namespace EVTARA.FIT.USBPowerMeter
{
    public class StoredTip : IEquatable<StoredTip>
    {
        public string Name { get; private set; }
        public float Offest { get; private set; }

        public StoredTip(string name, float offset)
        {
            if (IsValidName(name) == false)
            {
                throw new ArgumentException("Name must be: not be null or empty, length 12 or less, only printable ASCII characters, and no leading or trailing white space", "name");
            }

            Name = name;
            Offest = offset;
        }

        /// <summary>
        /// Accepts 1 to 12 characters, each from space to tilde, with nothing that Trim would
        /// remove at either end. For example, Tip A passes, while a name with a leading space or 13
        /// characters fails.
        /// </summary>
        public static bool IsValidName(string name)
        {
            if (name == null || name.Length == 0 || name.Length > 12)
            {
                return false;
            }

            if (name.Trim() != name)
            {
                return false;
            }

            for (int i = 0; i < name.Length; i++)
            {
                if (name[i] < ' ' || name[i] > '~')
                {
                    return false;
                }
            }

            return true;
        }

        #region IEquatable

        public bool Equals(StoredTip other)
        {
            // Offsets are compared with exact float equality, so two NaN offsets are never equal.
            return other != null && Name == other.Name && Offest == other.Offest;
        }
        #endregion
    }
}
