using System.Collections.Generic;

namespace EVTARA.FIT.DotNetCommons.Collections
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// The value under the key, or the default value when the key is missing.
        /// </summary>
        public static TValue Get<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            TValue value;
            return dictionary.TryGetValue(key, out value) ? value : default(TValue);
        }

        public static void AddRange<T>(this IList<T> list, IEnumerable<T> items)
        {
            foreach (var item in items)
                list.Add(item);
        }
    }
}
