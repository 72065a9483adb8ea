namespace EVTARA.FIT.Communication.Discovery
{
    /// <summary>
    /// Keeps items by key for a class that offers them as a discovery without being one: the
    /// class adds and removes the items, the helper holds them and raises ItemArrived and
    /// ItemRemoved.
    /// </summary>
    public class DiscoveryHelper<T, TKey> : DiscoveryBase<T, TKey>
    {
        public DiscoveryHelper(System.Func<T, TKey> keyFunc)
            : base(keyFunc)
        {
        }

        /// <summary>
        /// Adds the item under its key, replacing an item of the same key, and raises ItemArrived.
        /// </summary>
        public new void AddItem(T item)
        {
            base.AddItem(item);
        }

        /// <summary>
        /// Removes the item and raises ItemRemoved when it was held. A null item is ignored.
        /// </summary>
        public new void RemoveItem(T item)
        {
            if (item == null)
                return;
            base.RemoveItem(item);
        }
    }
}
