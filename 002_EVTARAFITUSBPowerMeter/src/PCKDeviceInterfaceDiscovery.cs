/*
 * Turns PowerChek composite streams into device interfaces keyed by connection path and can keep
 * an interface across a reconnect. A path added as a resurrection candidate keeps its interface
 * when its stream goes away: the interface is disconnected but stays in the items, and the path is
 * noted as removed. When a stream with that path arrives again, the same interface is reconnected
 * to it through an OPMByteStreamAdapter and the path stops being a candidate. Removing a candidate
 * whose stream already left also removes its interface.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.Discovery;

using EVTARA.FIT.DotNetCommons.Collections;
using EVTARA.FIT.Logging;
using EVTARA.FIT.Devices;

namespace EVTARA.FIT.USBPowerMeter
{
    public class PCKDeviceInterfaceDiscovery : DiscoveryBase<IOPMDeviceInterface, string>, ISupportResurrection
    {
        private static ILogger Logger = LoggingService.GetLogger("PCKDeviceInterfaceDiscovery");
        private IDiscovery<PowerChekCompositeStream> _pckStreamDisco;

        Set<string> _resurrectionCandidates = new Set<string>();
        Set<string> _actuallyRemovedResCandidates = new Set<string>();

        /// <summary>
        /// Initialize a new instance of <see cref="PCKDeviceInterfaceDiscovery"/>
        /// </summary>
        public PCKDeviceInterfaceDiscovery(IDiscovery<PowerChekCompositeStream> pckStreamDisco)
            : base(di => (string)di.ConnectionPathID)
        {
            _pckStreamDisco = pckStreamDisco;

            // Streams already present go through the same handling as later arrivals, before the
            // handlers are attached.
            foreach (var stream in _pckStreamDisco.GetAvailableItems())
            {
                OnItemArrived(stream);
            }

            _pckStreamDisco.ItemArrived += pckStreamDisco_ItemArrived;
            _pckStreamDisco.ItemRemoved += pckStreamDisco_ItemRemoved;
        }

        #region Event Handlers --------------------------------------------
        void pckStreamDisco_ItemArrived(object sender, PowerChekCompositeStream e)
        {
            OnItemArrived(e);
        }

        void pckStreamDisco_ItemRemoved(object sender, PowerChekCompositeStream e)
        {
            OnItemRemoved(e);
        }
        #endregion --------------------------------------------------------

        void OnItemArrived(PowerChekCompositeStream stream)
        {
            if (!_resurrectionCandidates.Contains(stream.ConnectionString))
            {
                var di = new PowerChekDeviceInterface(stream, this);
                // Serial number as eight uppercase hex digits: 0x1A2B gives 00001A2B.
                di.SerialNumber = stream.SerialNumber.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
                AddItem(di);
            }
            else
            {
                // Lookups use the stream's ConnectionString as the item key, so it has to equal
                // the interface's ConnectionPathID string.
                var resurrectItem = Items[stream.ConnectionString];
                if (resurrectItem != null)
                {
                    resurrectItem.Reconnect(new OPMByteStreamAdapter(stream));
                    _resurrectionCandidates.Remove(stream.ConnectionString);
                    _actuallyRemovedResCandidates.Remove(stream.ConnectionString);
                }
            }
        }

        void OnItemRemoved(PowerChekCompositeStream stream)
        {
            var item = Items[stream.ConnectionString];
            // Every removal disconnects the interface; only whether the item is dropped depends on
            // candidacy.
            item.Disconnect();
            if (!_resurrectionCandidates.Contains(stream.ConnectionString))
            {
                RemoveItem(item);
            }
            else
            {
                _actuallyRemovedResCandidates.Add(stream.ConnectionString);
            }
        }

        #region ISupportResurrection Members
        public bool AddResurrectionCandidate(object connectionPathID)
        {
            return _resurrectionCandidates.Add(connectionPathID.ToString());
        }

        public bool RemoveResurrectionCandidate(object connectionPathID)
        {
            var val = connectionPathID.ToString();
            // An interface kept for a stream that has already left is removed here, since no later
            // stream event will remove it.
            if (_actuallyRemovedResCandidates.Contains(val))
            {
                var di = Items[val];
                RemoveItem(di);
                _actuallyRemovedResCandidates.Remove(val);
            }
            return _resurrectionCandidates.Remove(connectionPathID.ToString());
        }

        public IEnumerable<object> ResurrectionCandidates
        {
            get
            {
                // Returns a copy, so callers can add or remove candidates while iterating it.
                return _resurrectionCandidates.Cast<object>().ToArray();
            }
        }
        #endregion ----------------------------------------------------------
    }
}
