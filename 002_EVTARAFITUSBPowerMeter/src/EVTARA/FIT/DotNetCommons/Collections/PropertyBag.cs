using System;
using System.Collections.Generic;
using System.Globalization;

namespace EVTARA.FIT.DotNetCommons.Collections
{
    [Serializable]
    public class PropertyBag : IPropertyBag
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public int PropertyCount
        {
            get { return _values.Count; }
        }

        public bool HasProperty(string name)
        {
            return _values.ContainsKey(name);
        }

        /// <summary>
        /// The value, or null when the bag has no such property.
        /// </summary>
        public object Get(string name)
        {
            object value;
            return _values.TryGetValue(name, out value) ? value : null;
        }

        public double GetDouble(string name)
        {
            return Convert.ToDouble(_values[name], CultureInfo.InvariantCulture);
        }

        public void Set(string name, object value)
        {
            _values[name] = value;
        }

        /// <summary>
        /// Copies every property of the other bag into this one.
        /// </summary>
        public void CopyFrom(IPropertyBag other)
        {
            var bag = other as PropertyBag;
            if (bag == null) return;
            foreach (var pair in bag._values)
                _values[pair.Key] = pair.Value;
        }
    }
}
