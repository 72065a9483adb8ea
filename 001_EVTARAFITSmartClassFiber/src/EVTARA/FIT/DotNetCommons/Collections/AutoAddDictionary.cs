using System.Collections.Generic;

namespace EVTARA.FIT.DotNetCommons.Collections
{
    /// <summary>
    /// A dictionary whose indexer, read with a key it does not hold, adds a new value under that
    /// key and returns it. ContainsKey and TryGetValue add nothing.
    /// </summary>
    public class AutoAddDictionary<TKey, TValue> : Dictionary<TKey, TValue>
        where TValue : new()
    {
        public new TValue this[TKey key]
        {
            get
            {
                TValue value;
                if (!TryGetValue(key, out value))
                {
                    value = new TValue();
                    Add(key, value);
                }
                return value;
            }
            set { base[key] = value; }
        }
    }
}
