/*
 * Groups streams from an underlying discovery into one SCFCompositeStream per device serial
 * number, optionally keeping only one device family. Each arriving or leaving stream is dispatched
 * by its exact connection type to a USB, TCP or Bluetooth handler. USB always takes input and
 * output when present, and otherwise the most recently added wireless stream does. A composite is
 * published when its first stream joins and withdrawn when its last stream leaves. An unlock
 * message goes out when a USB or TCP stream joins an existing composite, or when USB leaves while
 * others remain.
 */
using System;
using System.Linq;
using System.Text;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.Discovery;
using EVTARA.FIT.DotNetCommons;

namespace EVTARA.FIT.SmartClassFiber
{
	public class SCFCompositeStreamDiscovery : DiscoveryBase<ISCFBinaryMsgStream, string>
	{
		private SCFBinaryMsgStreamDiscovery _comPortDisco;
		private SCFBinaryMsgStreamDiscovery _tcpDisco;
		private SCFBinaryMsgStreamDiscovery _btDisco;
		private IDiscovery<SCFBinaryMsgStream> _streamDisco;
		private Devices.DeviceFamily? _deviceFamilyFilter;

		/// <summary>
		/// Composites are keyed by serial number, which is also each composite's ConnectionString.
		/// </summary>
		public SCFCompositeStreamDiscovery(
			IDiscovery<SCFBinaryMsgStream> msgStreamDisco,
			Devices.DeviceFamily? deviceFamily = null)
			: base(stream => stream.SerialNumber)
		{
			if (msgStreamDisco == null)
				throw new ArgumentNullException("msgStreamDisco");

			_streamDisco = msgStreamDisco;

			_deviceFamilyFilter = deviceFamily;

			// Initialize streams
			foreach (var stream in _streamDisco.GetAvailableItems())
				OnStreamAdded(stream);

			// Wire up events
			_streamDisco.ItemArrived += streamDisco_ItemArrived;
			_streamDisco.ItemRemoved += streamDisco_ItemRemoved;
		}

		void streamDisco_ItemArrived(object sender, SCFBinaryMsgStream e)
		{
			OnStreamAdded(e);
		}

		void streamDisco_ItemRemoved(object sender, SCFBinaryMsgStream e)
		{
			OnStreamRemoved(e);
		}

		void OnStreamAdded(SCFBinaryMsgStream msgStream)
		{
			// Removal applies the same filter, so streams ignored on arrival are also ignored on
			// departure.
			if (_deviceFamilyFilter.HasValue && _deviceFamilyFilter.Value != msgStream.DeviceFamily)
				return;

			// Composites are keyed by serial number, so a stream without one (a device that did
			// not answer) joins none.
			if (msgStream.SerialNumber == null)
				return;

			// Only these exact values are handled; any other connection type, including combined
			// flags, is ignored.
			if (msgStream.ConnectionType == ConnectionType.USB)
				OnComPortStreamAdded(msgStream);
			else if (msgStream.ConnectionType == ConnectionType.WifiOrTCP)
				OnTCPStreamAdded(msgStream);
			else if (msgStream.ConnectionType == ConnectionType.Bluetooth)
				OnBTStreamAdded(msgStream);
		}

		void OnStreamRemoved(SCFBinaryMsgStream msgStream)
		{
			if (_deviceFamilyFilter.HasValue && _deviceFamilyFilter.Value != msgStream.DeviceFamily)
				return;

			if (msgStream.ConnectionType == ConnectionType.USB)
				OnComPortStreamRemoved(msgStream);
			else if (msgStream.ConnectionType == ConnectionType.WifiOrTCP)
				OnTCPStreamRemoved(msgStream);
			else if (msgStream.ConnectionType == ConnectionType.Bluetooth)
				OnBTStreamRemoved(msgStream);
		}

		void OnComPortStreamAdded(SCFBinaryMsgStream comPortStream)
		{
			bool compositeAdded = false;
			bool streamExists = false;
			SCFCompositeStream compositeStream;

			// A serial already present means another transport of the same device is connected.
			if (Items.ContainsKey(comPortStream.SerialNumber))
			{
				compositeStream = (SCFCompositeStream)Items[comPortStream.SerialNumber];
				streamExists = true;
			}
			else
			{
				// Identity comes from whichever stream arrives first; later streams of that serial
				// do not update it.
				compositeStream = NewCompositeStream(comPortStream);

				compositeAdded = true;
			}

			if (ShouldEnableUSBHeartbeat(comPortStream))
				comPortStream.IsHeartbeatEnabled = true;

			// USB becomes the active route whenever it arrives, replacing any TCP or BT route.
			compositeStream.AddStream("USB", comPortStream);
			compositeStream.SetInput("USB");
			compositeStream.SetOutput("USB");

			if (streamExists)
			{
				// Send power meter takeover message, just in case
				compositeStream.Send(new SCFBinaryMessage(null, Encoding.UTF8.GetBytes("\rULK\r")));
			}

			// Published only after the stream is attached and routed, so listeners receive a
			// usable composite.
			if (compositeAdded)
				AddItem(compositeStream);
		}

		private static SCFCompositeStream NewCompositeStream(SCFBinaryMsgStream stream)
		{
			return
				new SCFCompositeStream
				{
					DeviceType = stream.DeviceType,
					Model = stream.Model,
					SerialNumber = stream.SerialNumber,
					FirmwareVersion = stream.FirmwareVersion,
					DeviceFamily = stream.DeviceFamily,
				};
		}

		void OnComPortStreamRemoved(SCFBinaryMsgStream comPortStream)
		{
			// Streams without a serial never joined a composite, so there is nothing to undo.
			if (comPortStream.SerialNumber != null && Items.ContainsKey(comPortStream.SerialNumber))
			{
				var compositeStream = (SCFCompositeStream)Items[comPortStream.SerialNumber];
				compositeStream.RemoveStream("USB");

				// The composite is withdrawn once its last transport leaves.
				if (compositeStream.StreamCount == 0)
				{
					RemoveItem(compositeStream);
				}
				else
				{
					// TCP is preferred over Bluetooth as the fallback route.
					if (compositeStream.TCPStream != null)
					{
						compositeStream.SetInput("TCP");
						compositeStream.SetOutput("TCP");
					}
					else if (compositeStream.BTStream != null)
					{
						compositeStream.SetInput("BT");
						compositeStream.SetOutput("BT");
					}

					// Send power meter takeover message, just in case
					compositeStream.Send(new SCFBinaryMessage(null, Encoding.UTF8.GetBytes("\rULK\r")));
				}
			}
		}

		void OnTCPStreamAdded(SCFBinaryMsgStream tcpStream)
		{
			bool compositeAdded = false;
			bool streamExists = false;
			SCFCompositeStream compositeStream;
			if (Items.ContainsKey(tcpStream.SerialNumber))
			{
				compositeStream = (SCFCompositeStream)Items[tcpStream.SerialNumber];
				streamExists = true;
			}
			else
			{
				compositeStream = NewCompositeStream(tcpStream);

				compositeAdded = true;
			}

			// TCP streams always get heartbeats, unlike USB, which depends on
			// ShouldEnableUSBHeartbeat.
			tcpStream.IsHeartbeatEnabled = true;
			compositeStream.AddStream("TCP", tcpStream);
			// With no USB, TCP takes the route, even over an existing BT stream.
			if (!compositeStream.StreamNames.Contains("USB"))
			{
				compositeStream.SetInput("TCP");
				compositeStream.SetOutput("TCP");
			}

			if (streamExists)
			{
				// Send power meter takeover message, just in case
				compositeStream.Send(new SCFBinaryMessage(null, Encoding.UTF8.GetBytes("\rULK\r")));
			}

			if (compositeAdded)
				AddItem(compositeStream);
		}

		void OnTCPStreamRemoved(SCFBinaryMsgStream tcpStream)
		{
			if (tcpStream.SerialNumber != null && Items.ContainsKey(tcpStream.SerialNumber))
			{
				var compositeStream = (SCFCompositeStream)Items[tcpStream.SerialNumber];
				// Unlike USB removal, this only drops the stream and, when it was the last, the
				// composite.
				compositeStream.RemoveStream("TCP");

				if (compositeStream.StreamCount == 0)
				{
					RemoveItem(compositeStream);
				}
			}
		}

		void OnBTStreamAdded(SCFBinaryMsgStream btStream)
		{
			bool compositeAdded = false;
			SCFCompositeStream compositeStream;
			// No existing-stream flag is tracked here, so a BT arrival sends no unlock message.
			if (Items.ContainsKey(btStream.SerialNumber))
			{
				compositeStream = (SCFCompositeStream)Items[btStream.SerialNumber];
			}
			else
			{
				compositeStream = NewCompositeStream(btStream);

				compositeAdded = true;
			}

			btStream.IsHeartbeatEnabled = true;
			compositeStream.AddStream("BT", btStream);
			// With no USB, a BT arrival takes the route even from TCP, so the last wireless
			// arrival wins.
			if (!compositeStream.StreamNames.Contains("USB"))
			{
				compositeStream.SetInput("BT");
				compositeStream.SetOutput("BT");
			}

			if (compositeAdded)
				AddItem(compositeStream);
		}

		void OnBTStreamRemoved(SCFBinaryMsgStream btStream)
		{
			if (btStream.SerialNumber != null && Items.ContainsKey(btStream.SerialNumber))
			{
				var compositeStream = (SCFCompositeStream)Items[btStream.SerialNumber];
				compositeStream.RemoveStream("BT");

				if (compositeStream.StreamCount == 0)
				{
					RemoveItem(compositeStream);
				}
			}
		}

		private bool ShouldEnableUSBHeartbeat(SCFBinaryMsgStream comPortStream)
		{
			// For example, a Tantor at build 1232 gets false; at build 1233 it gets true unless
			// DisableUSBHeartbeat is "true" in any letter case.
			if (comPortStream.DeviceFamily == Devices.DeviceFamily.Tantor
								&& comPortStream.FirmwareVersion != null
								&& comPortStream.FirmwareVersion.Build >= 1233)
			{
				if (MiscUtils.EqualsIgnoreCase(Environment.GetEnvironmentVariable("DisableUSBHeartbeat"), "true"))
				{
					return false;
				}
				return true;
			}

			return false;
		}
	}
}
