using System.Collections.Generic;

namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// A discovery that can keep a device interface alive while its connection goes away and
    /// comes back (for example across a firmware update).
    /// </summary>
    public interface ISupportResurrection
    {
        bool AddResurrectionCandidate(object connectionPathID);
        bool RemoveResurrectionCandidate(object connectionPathID);
        IEnumerable<object> ResurrectionCandidates { get; }
    }
}
