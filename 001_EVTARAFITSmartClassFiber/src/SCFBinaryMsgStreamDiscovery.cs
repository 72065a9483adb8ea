/*
 * Wraps the byte streams reported by an inner discovery as SCFBinaryMsgStream items, keyed by
 * connection string. The constructor first adopts the streams already available, then follows
 * arrivals and removals. AddByteStream skips streams not marked as SCF, reuses the shared wrapper
 * for the connection, optionally fills in device info, and hands unresponsive devices to
 * UnresponsiveDeviceConnected instead of listing them. The same items are also offered through the
 * ISCFBinaryMsgStream discovery interface, whose events are raised after the base ones.
 */
using System;
using System.Collections.Generic;
using EVTARA.FIT.DotNetCommons.Threading;
using EVTARA.FIT.Logging;
using EVTARA.FIT.Communication.Discovery;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Devices;
using EVTARA.FIT.DotNetCommons.Collections;

namespace EVTARA.FIT.SmartClassFiber
{
	public class SCFBinaryMsgStreamDiscovery
		: DiscoveryBase<SCFBinaryMsgStream, string>, IDiscovery<ISCFBinaryMsgStream>,
		IDetachable
	{
		#region private fields

		IDiscovery<IMessageStream<byte[]>> _byteStreamDisco;

		#endregion

		#region public event members

		public event EventHandler<SCFBinaryMsgStream> UnresponsiveDeviceConnected;
		#endregion

		public SCFBinaryMsgStreamDiscovery(
			IDiscovery<IMessageStream<byte[]>> byteStreamDisco,
			EventHandler<SCFBinaryMsgStream> unresponsiveDeviceHandler = null,
			bool populateDeviceInfo = true
			)
			: base(s => s.ConnectionString)
		{
			if (unresponsiveDeviceHandler != null)
			{
				this.UnresponsiveDeviceConnected += unresponsiveDeviceHandler;
			}

			this.PopulateDeviceInfo = populateDeviceInfo;

			_byteStreamDisco = byteStreamDisco;

			foreach (IMessageStream<byte[]> byteStream in byteStreamDisco.GetAvailableItems())
			{
				AddByteStream(byteStream);
			}

			byteStreamDisco.ItemArrived += byteStreamDisco_ItemArrived;
			byteStreamDisco.ItemRemoved += byteStreamDisco_ItemRemoved;
		}

		void byteStreamDisco_ItemArrived(object sender, IMessageStream<byte[]> e)
		{
			AddByteStream(e);
		}

		void byteStreamDisco_ItemRemoved(object sender, IMessageStream<byte[]> e)
		{
			RemoveByteStream(e);
		}

		void AddByteStream(IMessageStream<byte[]> byteStream)
		{
			if ((byteStream.Properties.Get("StreamFormat") as string) != "SCF")
			{
				return;
			}

			// Get returns one shared wrapper per connection string, so a stream that arrives again
			// reuses the existing instance.
			SCFBinaryMsgStream scfByteStream = SCFBinaryMsgStream.Get(byteStream);
			if (this.PopulateDeviceInfo)
			{
				SCFUtils.PopulateDeviceInfo(scfByteStream);
			}

			// With no handler attached, an unresponsive device is added like any other. With a
			// handler, it is never added; it is disposed unless it is a SmartClass on USB or
			// Bluetooth, in which case it stays alive but unlisted.
			if (scfByteStream.IsNotResponding && UnresponsiveDeviceConnected != null)
			{
				UnresponsiveDeviceConnected(this, scfByteStream);

				if(scfByteStream.DeviceFamily != DeviceFamily.SmartClass || 
					(scfByteStream.ConnectionType & (ConnectionType.USB | ConnectionType.Bluetooth)) == 0)
				{
					scfByteStream.Dispose();
					return;
				}
			}
			else
			{
				this.AddItem(scfByteStream);
			}
		}

		void RemoveByteStream(IMessageStream<byte[]> byteStream)
		{
			SCFBinaryMsgStream scfByteStream = this.Items.Get(byteStream.ConnectionString);
			if (scfByteStream != null)
			{
				this.RemoveItem(scfByteStream);
			}
		}

		public void Detach(bool recursive = true)
		{
			// The cast happens before the field is cleared, so a recursive detach still reaches
			// the inner discovery.
			IDetachable det = _byteStreamDisco as IDetachable;
			if (_byteStreamDisco != null)
			{
				_byteStreamDisco.ItemArrived -= byteStreamDisco_ItemArrived;
				_byteStreamDisco.ItemRemoved -= byteStreamDisco_ItemRemoved;
				_byteStreamDisco = null;
			}
			if(recursive && det != null)
			{
				det.Detach();
			}
		}

		public bool PopulateDeviceInfo
		{
			get;
			set;
		}

		EventHandler<ISCFBinaryMsgStream> _itemArrivedEvent;
		EventHandler<ISCFBinaryMsgStream> _itemRemovedEvent;

		protected override void OnItemArrived(SCFBinaryMsgStream item)
		{
			// The base notification runs first, then the handlers subscribed through the
			// interface.
			base.OnItemArrived(item);
			if(_itemArrivedEvent != null)
			{
				_itemArrivedEvent(this, item);
			}
		}

		protected override void OnItemRemoved(SCFBinaryMsgStream item)
		{
			base.OnItemRemoved(item);
			if(_itemRemovedEvent != null)
			{
				_itemRemovedEvent(this, item);
			}
		}

		IEnumerable<ISCFBinaryMsgStream> IDiscovery<ISCFBinaryMsgStream>.GetAvailableItems()
		{
			return base.GetAvailableItems();
		}

		event EventHandler<ISCFBinaryMsgStream> IDiscovery<ISCFBinaryMsgStream>.ItemArrived
		{
			add { _itemArrivedEvent += value; }
			remove { _itemArrivedEvent -= value; }
		}

		event EventHandler<ISCFBinaryMsgStream> IDiscovery<ISCFBinaryMsgStream>.ItemRemoved
		{
			add { _itemRemovedEvent += value; }
			remove { _itemRemovedEvent -= value; }
		}
	}
}
