using System;
using System.Collections.Generic;
using System.Globalization;

namespace EVTARA.FIT.SST
{
    /// <summary>
    /// The in-memory form of a JSON object. A value is a string, a long, a double, a bool, null,
    /// a PropertyMap or a PropertyList; SSTUtils reads and writes it as JSON.
    /// </summary>
    public class PropertyMap : IPropertyMap
    {
        #region fields

        readonly List<string> _names = new List<string>();
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        #endregion

        #region IPropertyMap

        public IEnumerable<string> PropertyNames
        {
            get { return _names; }
        }

        public int GetInt(string name)
        {
            return ToInt(GetValue(name));
        }

        public string GetString(string name)
        {
            return ToText(GetValue(name));
        }

        public IPropertyMap GetPropertyMap(string name)
        {
            return GetValue(name) as IPropertyMap;
        }

        public IPropertyList GetPropertyList(string name)
        {
            return GetValue(name) as IPropertyList;
        }

        #endregion

        #region setters

        public void SetInt(string name, int value)
        {
            SetValue(name, (long)value);
        }

        public void SetString(string name, string value)
        {
            SetValue(name, value);
        }

        /// <summary>
        /// Puts a new empty list under the name, replacing any value there, and returns it.
        /// </summary>
        public IPropertyList SetNewPropertyList(string name)
        {
            var list = new PropertyList();
            SetValue(name, list);
            return list;
        }

        #endregion

        #region internal

        /// <summary>
        /// The raw value, or null when the name is absent.
        /// </summary>
        internal object GetValue(string name)
        {
            object value;
            return _values.TryGetValue(name, out value) ? value : null;
        }

        internal void SetValue(string name, object value)
        {
            if (!_values.ContainsKey(name))
                _names.Add(name);
            _values[name] = value;
        }

        internal static int ToInt(object value)
        {
            if (value is long || value is double)
                return (int)Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return 0;
        }

        internal static string ToText(object value)
        {
            if (value is string)
                return (string)value;
            if (value is long || value is double)
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (value is bool)
                return (bool)value ? "true" : "false";
            return null;
        }

        #endregion
    }
}
