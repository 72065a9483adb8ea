/*
 * Combines several per-transport message streams of one device under the names "USB", "TCP" and
 * "BT", with routing between them left to the base router. It re-raises the exception and
 * heartbeat events of every ISCFBinaryMsgStream it holds as its own events. ConnectionTypeChanged
 * fires when adding or removing a stream changes the combined connection type. The device identity
 * properties have internal setters, so they are filled in when the composite is created from its
 * first stream.
 */
using System;
using System.ComponentModel;
using System.Linq;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.Adapters;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.DotNetCommons.Collections;

namespace EVTARA.FIT.SmartClassFiber
{
	public class SCFCompositeStream : StreamRouter<SCFBinaryMessage>, ISCFBinaryMsgStream
	{
		public event EventHandler<ExceptionEventArgs> InputProcException;
		public event EventHandler<ExceptionEventArgs> OutputProcException;

		public override void AddStream(string name, IMessageStream<SCFBinaryMessage> stream)
		{
			// The type is read before the base call so a change caused by this stream can be
			// detected afterwards; both reads use the base value, not the overridden one.
			var originalConnType = base.ConnectionType;
			base.AddStream(name, stream);

			var binMsgStream = stream as ISCFBinaryMsgStream;
			if (binMsgStream != null)
			{
				binMsgStream.OutputProcException += stream_OutputProcException;
				binMsgStream.InputProcException += stream_InputProcException;
				binMsgStream.LostHeartbeat += stream_LostHeartbeat;
				binMsgStream.RegainedHeartbeat += stream_RegainedHeartbeat;
			}

			if (originalConnType != base.ConnectionType && ConnectionTypeChanged != null)
				ConnectionTypeChanged(this, EventArgs.Empty);
		}

		public override bool RemoveStream(string name)
		{
			// Handlers are detached before the base removal, while StreamMap can still resolve the
			// name.
			var originalConnType = base.ConnectionType;

			if (StreamMap.ContainsKey(name))
			{
				var binMsgStream = StreamMap[name] as ISCFBinaryMsgStream;
				if (binMsgStream != null)
				{
					binMsgStream.OutputProcException -= stream_OutputProcException;
					binMsgStream.InputProcException -= stream_InputProcException;
					binMsgStream.LostHeartbeat -= stream_LostHeartbeat;
					binMsgStream.RegainedHeartbeat -= stream_RegainedHeartbeat;
				}
			}

			var removed = base.RemoveStream(name);

			if (originalConnType != base.ConnectionType && ConnectionTypeChanged != null)
				ConnectionTypeChanged(this, EventArgs.Empty);

			return removed;
		}

		/// <summary>
		/// The inner stream is passed on as sender, so subscribers see which transport failed, not
		/// this composite.
		/// </summary>
		void stream_InputProcException(object sender, ExceptionEventArgs e)
		{
			if (InputProcException != null)
				InputProcException(sender, e);
		}

		void stream_OutputProcException(object sender, ExceptionEventArgs e)
		{
			if (OutputProcException != null)
				OutputProcException(sender, e);
		}

		/// <summary>
		/// The same CancelEventArgs instance is forwarded, so a Cancel set by an outer subscriber
		/// is visible to the inner stream that raised it.
		/// </summary>
		void stream_LostHeartbeat(object sender, CancelEventArgs e)
		{
			if (LostHeartbeat != null)
				LostHeartbeat(sender, e);
		}

		void stream_RegainedHeartbeat(object sender, EventArgs e)
		{
			if (RegainedHeartbeat != null)
				RegainedHeartbeat(sender, e);
		}

		public void ShowDiagWindow(bool show)
		{
			foreach (var stream in StreamMap.Values.OfType<ISCFBinaryMsgStream>())
			{
				stream.ShowDiagWindow(show);
			}
		}

		public override string ConnectionString
		{
			// This matches the serial-number key used by the composite discovery.
			get { return SerialNumber; }
		}

		public override ConnectionType ConnectionType
		{
			get
			{
				var connType = base.ConnectionType;

				// For example, base IP gives IP | TransportServices, while USB alone is returned
				// unchanged.
				if (connType.HasFlag(ConnectionType.IP))
					connType |= ConnectionType.TransportServices;

				return connType;
			}
		}

		public event CancelEventHandler LostHeartbeat;

		public event EventHandler RegainedHeartbeat;

		public event EventHandler ConnectionTypeChanged;

		public ISCFBinaryMsgStream USBStream { get { return StreamMap.Get("USB") as ISCFBinaryMsgStream; } }

		public ISCFBinaryMsgStream TCPStream { get { return StreamMap.Get("TCP") as ISCFBinaryMsgStream; } }

		public ISCFBinaryMsgStream BTStream { get { return StreamMap.Get("BT") as ISCFBinaryMsgStream; } }

		public SCFDeviceType DeviceType { get; internal set; }

		public string Model { get; internal set; }

		public string SerialNumber { get; internal set; }

		public Version FirmwareVersion { get; internal set; }

		/// <summary>
		/// Any caller reaching this through IDeviceInfo gets NotSupportedException.
		/// </summary>
		DateTime? Devices.IDeviceInfo.CalibrationDate
		{
			get { throw new NotSupportedException(); }
		}

		public Devices.HardwareID HardwareID
		{
			get
			{
				var id = default(Devices.HardwareID);
				// Uses whichever binary stream the map yields first, or the default HardwareID
				// when none is held.
				var stream = StreamMap.Values.OfType<ISCFBinaryMsgStream>().FirstOrDefault();
				if (stream != null) id = stream.HardwareID;
				return id;
			}
		}

		public Devices.DeviceFamily DeviceFamily { get; internal set; }
	}
}
