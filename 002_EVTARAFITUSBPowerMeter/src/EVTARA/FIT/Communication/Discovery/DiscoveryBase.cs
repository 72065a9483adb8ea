using System;
using System.Collections.Generic;
using System.Linq;

namespace EVTARA.FIT.Communication.Discovery
{
    /// <summary>
    /// Keeps the discovered items by key and raises ItemArrived and ItemRemoved as they are added
    /// and removed.
    /// </summary>
    public abstract class DiscoveryBase<T, TKey> : IDiscovery<T>
    {
        protected readonly object _lock = new object();
        private readonly Func<T, TKey> _keyFunc;
        private readonly Dictionary<TKey, T> _items = new Dictionary<TKey, T>();

        protected DiscoveryBase(Func<T, TKey> keyFunc)
        {
            _keyFunc = keyFunc;
        }

        public event EventHandler<T> ItemArrived;
        public event EventHandler<T> ItemRemoved;

        /// <summary>
        /// The items held, by key.
        /// </summary>
        protected IDictionary<TKey, T> Items
        {
            get { return _items; }
        }

        /// <summary>
        /// While true, adding items raises no ItemArrived; removals are still raised.
        /// </summary>
        protected bool SuppressEvents { get; set; }

        public IEnumerable<T> GetAvailableItems()
        {
            lock (_lock)
            {
                PreviewGetAvailableItems();
                return _items.Values.ToArray();
            }
        }

        /// <summary>
        /// Called before GetAvailableItems reads the items, to bring them up to date.
        /// </summary>
        protected virtual void PreviewGetAvailableItems()
        {
        }

        /// <summary>
        /// Adds the item under its key, replacing an item of the same key, and raises ItemArrived.
        /// </summary>
        protected void AddItem(T item)
        {
            lock (_lock)
            {
                _items[_keyFunc(item)] = item;
            }
            if (!SuppressEvents)
                OnItemArrived(item);
        }

        /// <summary>
        /// Removes the item and raises ItemRemoved when it was held.
        /// </summary>
        protected void RemoveItem(T item)
        {
            bool removed;
            lock (_lock)
            {
                removed = _items.Remove(_keyFunc(item));
            }
            if (removed)
                OnItemRemoved(item);
        }

        protected virtual void OnItemArrived(T item)
        {
            var handler = ItemArrived;
            if (handler != null) handler(this, item);
        }

        protected virtual void OnItemRemoved(T item)
        {
            var handler = ItemRemoved;
            if (handler != null) handler(this, item);
        }
    }
}
