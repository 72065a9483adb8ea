using System.Collections.Generic;
using System.Linq;

namespace EVTARA.FIT.SST
{
    /// <summary>
    /// The in-memory form of a JSON array; its items take the same kinds of value as PropertyMap.
    /// </summary>
    public class PropertyList : IPropertyList
    {
        readonly List<object> _items = new List<object>();

        #region IPropertyList

        public int Count
        {
            get { return _items.Count; }
        }

        public IPropertyMap GetPropertyMap(int index)
        {
            return _items[index] as IPropertyMap;
        }

        public string GetString(int index)
        {
            return PropertyMap.ToText(_items[index]);
        }

        public void AddString(string value)
        {
            _items.Add(value);
        }

        public IList<string> AsStringList()
        {
            return _items.Select(PropertyMap.ToText).ToList();
        }

        #endregion

        internal IList<object> Items
        {
            get { return _items; }
        }
    }
}
