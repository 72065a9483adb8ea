/*
 * Guards one HashSet with a lock on the set itself, so adds, removes and membership tests from
 * several threads do not interleave; Add and Remove return whether the set changed.
 */
using System.Collections;
using System.Collections.Generic;

namespace EVTARA.FIT.DotNetCommons.Collections
{
    /// <summary>
    /// A thread-safe set.
    /// </summary>
    public class Set<T> : IEnumerable<T>
    {
        private readonly HashSet<T> _items = new HashSet<T>();

        public bool Add(T item)
        {
            lock (_items) return _items.Add(item);
        }

        public bool Remove(T item)
        {
            lock (_items) return _items.Remove(item);
        }

        public bool Contains(T item)
        {
            lock (_items) return _items.Contains(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Copies the items under the lock, so a loop walks a snapshot that later adds or
            // removes cannot disturb.
            lock (_items) return new List<T>(_items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
