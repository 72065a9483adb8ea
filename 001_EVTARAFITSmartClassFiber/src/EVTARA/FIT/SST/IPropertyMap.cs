using System.Collections.Generic;

namespace EVTARA.FIT.SST
{
    /// <summary>
    /// Named values read from a JSON object: numbers, strings, nested objects (maps) and arrays
    /// (lists). Names are matched exactly, as in JSON.
    /// </summary>
    public interface IPropertyMap
    {
        /// <summary>
        /// The names in the order they were read or set.
        /// </summary>
        IEnumerable<string> PropertyNames { get; }

        /// <summary>
        /// The number under the name, truncated to an int; 0 when the name is absent or does not
        /// hold a number.
        /// </summary>
        int GetInt(string name);

        /// <summary>
        /// The text under the name; a number or a bool is given in invariant form. Null when the
        /// name is absent or holds an object, an array or null.
        /// </summary>
        string GetString(string name);

        /// <summary>
        /// The object under the name, or null when the name is absent or holds something else.
        /// </summary>
        IPropertyMap GetPropertyMap(string name);

        /// <summary>
        /// The array under the name, or null when the name is absent or holds something else.
        /// </summary>
        IPropertyList GetPropertyList(string name);
    }
}
