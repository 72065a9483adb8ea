/*
 * Exposes Minnow device interfaces built from a lower-level byte stream discovery. It takes the
 * streams already present and then follows that discovery's arrival and removal events. Only
 * streams marked with the Minnow stream format become interfaces, keyed by connection string. A
 * connection string registered as a resurrection candidate keeps its interface when its stream
 * disappears. The interface is only disconnected, and it is reconnected to the new stream when
 * that stream comes back. Dropping the candidate while its stream is gone finally removes the kept
 * interface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.Adapters;
using EVTARA.FIT.Communication.Discovery;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.Logging;
using EVTARA.FIT.Devices;
using EVTARA.FIT.DotNetCommons.Collections;

namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// A discovery of device interfaces for Minnow devices
    /// on top of a byte stream discovery.
    /// </summary>
    public class MinnowDeviceInterfaceDiscovery2 : DiscoveryBase<IOPMDeviceInterface, string>, ISupportResurrection
    {
        private static ILogger Logger = LoggingService.GetLogger(typeof(MinnowDeviceInterfaceDiscovery2));
        private IDiscovery<IMessageStream<byte[]>> _byteStreamDisco;

        /// <summary>
        /// Connection strings whose interfaces survive stream removal, so a returning stream
        /// reconnects the same interface instead of creating a new one.
        /// </summary>
        private Set<string> _resurrectionCandidates = new Set<string>();
        
        /// <summary>
        /// Subset of candidates whose stream has actually gone away. Their interfaces sit
        /// disconnected in Items until the stream returns or the candidate is dropped.
        /// </summary>
        private Set<string> _actuallyRemovedResCandidates = new Set<string>();

        /// <summary>
        /// Creates the discovery on top of the given byte stream discovery.
        /// </summary>
        /// <param name="byteStreamDiscovery"></param>
        public MinnowDeviceInterfaceDiscovery2(
            IDiscovery<IMessageStream<byte[]>> byteStreamDiscovery)
            : base(di => (string)di.ConnectionPathID)
        {
            _byteStreamDisco = byteStreamDiscovery;

            // Existing streams are processed before subscribing, so streams present at
            // construction go through the loop and later ones through the events.
            foreach (var stream in _byteStreamDisco.GetAvailableItems())
                OnItemArrived(stream);
            _byteStreamDisco.ItemArrived += hidStreamDisco_ItemArrived;
            _byteStreamDisco.ItemRemoved += hidStreamDisco_ItemRemoved;
        }
        void hidStreamDisco_ItemArrived(object sender, IMessageStream<byte[]> e)
        {
            OnItemArrived(e);
        }
        void hidStreamDisco_ItemRemoved(object sender, IMessageStream<byte[]> e)
        {
            OnItemRemoved(e);
        }

        void OnItemArrived(IMessageStream<byte[]> stream)
        {
            // A missing or non-string StreamFormat property gives null, so such streams are
            // ignored.
            if (stream.Properties.Get("StreamFormat") as string != "Minnow")
                return;

            // Items is looked up by the stream's connection string, which must equal the
            // ConnectionPathID key the base class uses.
            if (!_resurrectionCandidates.Contains(stream.ConnectionString))
            {
                AddItem(new MinnowDeviceInterface(stream, this));
            }
            else
            {
                // If the stored interface is not a DefaultDeviceInterface, nothing is reconnected
                // and the string stays a candidate.
                var existingDevInterface = Items[stream.ConnectionString] as DefaultDeviceInterface;
                if (existingDevInterface != null)
                {
                    // The returning stream is wrapped again in OPMByteStreamAdapter, which adds
                    // hex logging and buffers Bluetooth streams.
                    existingDevInterface.Reconnect(new OPMByteStreamAdapter(stream));
                    _resurrectionCandidates.Remove(stream.ConnectionString);
                    _actuallyRemovedResCandidates.Remove(stream.ConnectionString);
                }
            }
        }

        void OnItemRemoved(IMessageStream<byte[]> stream)
        {
            // Removals of streams that produced no interface, such as non-Minnow formats, are
            // ignored.
            if (!Items.ContainsKey(stream.ConnectionString))
                return;
            
            var devItf = Items[stream.ConnectionString];
            // The interface is disconnected in both branches; only non-candidates leave Items.
            devItf.Disconnect();
            if (!_resurrectionCandidates.Contains(stream.ConnectionString))
            {
                RemoveItem(devItf);
            }
            else
            {
                _actuallyRemovedResCandidates.Add(stream.ConnectionString);
            }
        }

        public bool AddResurrectionCandidate(object connectionPathID)
        {
            return _resurrectionCandidates.Add(connectionPathID.ToString());
        }
        public bool RemoveResurrectionCandidate(object connectionPathID)
        {
            var id = connectionPathID.ToString();
            // The stream is already gone and can no longer be resurrected, so the disconnected
            // interface that was kept is removed now.
            if (_actuallyRemovedResCandidates.Contains(id))
            {
                var devItf = Items[id];
                RemoveItem(devItf);
                _actuallyRemovedResCandidates.Remove(id);
            }
            return _resurrectionCandidates.Remove(connectionPathID.ToString());
        }
        public IEnumerable<object> ResurrectionCandidates
        {
            // Returns a copied array, so callers can add or remove candidates while iterating it.
            get { return _resurrectionCandidates.Cast<Object>().ToArray(); }
        }
    }
}
