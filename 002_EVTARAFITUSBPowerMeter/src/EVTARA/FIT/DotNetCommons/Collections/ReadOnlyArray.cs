using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace EVTARA.FIT.DotNetCommons.Collections
{
    /// <summary>
    /// An array that cannot be changed once made.
    /// </summary>
    public class ReadOnlyArray<T> : IEnumerable<T>
    {
        private readonly T[] _items;

        /// <param name="items">The items.</param>
        /// <param name="copy">True to copy the items; false to keep the given array as it is.</param>
        public ReadOnlyArray(IEnumerable<T> items, bool copy)
        {
            var array = items as T[];
            _items = (copy || array == null) ? items.ToArray() : array;
        }

        public int Length
        {
            get { return _items.Length; }
        }

        public T this[int index]
        {
            get { return _items[index]; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)_items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }
}
