// Stand-in for System.Management (WMI): a WMI object and its named properties.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal ManagementBaseObject(params PropertyData[] properties)
        {
            Properties = new PropertyDataCollection(properties);
        }

        public PropertyDataCollection Properties { get; private set; }
    }

    /// <summary>
    /// Only enumerates here; the System.Management collection also finds a property by name through
    /// an indexer.
    /// </summary>
    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> _properties;

        internal PropertyDataCollection(IEnumerable<PropertyData> properties)
        {
            _properties = new List<PropertyData>(properties);
        }

        public IEnumerator GetEnumerator()
        {
            return _properties.GetEnumerator();
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }
}
