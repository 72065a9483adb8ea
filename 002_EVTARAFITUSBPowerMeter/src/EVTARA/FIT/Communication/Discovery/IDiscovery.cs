using System;
using System.Collections.Generic;

namespace EVTARA.FIT.Communication.Discovery
{
    /// <summary>
    /// Finds items (streams, devices) and tells when they arrive and leave.
    /// </summary>
    public interface IDiscovery<T>
    {
        IEnumerable<T> GetAvailableItems();
        event EventHandler<T> ItemArrived;
        event EventHandler<T> ItemRemoved;
    }
}
