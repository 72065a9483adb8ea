using System.Collections.Generic;

namespace EVTARA.FIT.SST
{
    /// <summary>
    /// The items of a JSON array, read by index.
    /// </summary>
    public interface IPropertyList
    {
        int Count { get; }

        /// <summary>
        /// The object at the index, or null when that item is not an object.
        /// </summary>
        IPropertyMap GetPropertyMap(int index);

        /// <summary>
        /// The text at the index, with the same conversions as IPropertyMap.GetString.
        /// </summary>
        string GetString(int index);

        void AddString(string value);

        /// <summary>
        /// Every item as text (see GetString), in order.
        /// </summary>
        IList<string> AsStringList();
    }
}
