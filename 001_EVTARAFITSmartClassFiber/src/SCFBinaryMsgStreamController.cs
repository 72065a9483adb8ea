using System;
using System.ComponentModel;
using System.Text;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Devices;
using EVTARA.FIT.Communication.Streams;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.Logging;
using EVTARA.FIT.DotNetCommons.Threading;
using System.Threading;

namespace EVTARA.FIT.SmartClassFiber
{
	/// <summary>
	/// This class serves as a SCFBinaryMsgStream that is independent from a 
	/// physical byte stream, so that it can be simulated while working on other
	/// Shasta projects (like LossMapper and OTDRTrace).
	/// </summary>
	public class SCFBinaryMsgStreamController : StreamController<SCFBinaryMessage>,
		ISCFBinaryMsgStream
	{
		private ThreadProcQueue<SCFBinaryMessage> _receiveQueue;

		public SCFBinaryMsgStreamController()
			: base()
		{
			// Simulated replies go through a queue thread, so handlers run asynchronously, as with
			// a real stream.
			_receiveQueue = new ThreadProcQueue<SCFBinaryMessage>(ReceiveQueueProc);
		}

		private void ReceiveQueueProc(SCFBinaryMessage msg)
		{
			if (SimulatedStringMsgDelay > 0)
			{
				System.Threading.Thread.Sleep(SimulatedStringMsgDelay);
			}
			RaiseMessageReceived(msg);
		}

		static char[] SPACE_CHAR_ARRAY = new char[] { ' ' };
		protected override void HandleSentMessage(SCFBinaryMessage msg)
		{
			// Upload payloads are binary and are never split into words.
			if (msg.Header as string != "UploadPayload")
			{
				string[] msgParts = Encoding.UTF8.GetString(msg.Payload).Trim('\r').Split(SPACE_CHAR_ARRAY, StringSplitOptions.RemoveEmptyEntries);
				HandleSentStringMsg(msgParts);
			}
		}

		protected virtual void HandleSentStringMsg(string[] msgParts)
		{
		}

		protected void SimulateStringMsgReceived(string msg)
		{
			// Type 78 is one of the text types that LogIncomingMessage and consumers read; the
			// text is wrapped in \r as on the wire.
			SCFBinaryMessage smsg = new SCFBinaryMessage(
				(byte)78,
				Encoding.UTF8.GetBytes("\r" + msg + "\r"));
			// The queue starts lazily on the first simulated reply.
			if (!_receiveQueue.Started)
			{
				_receiveQueue.Start();
			}
			_receiveQueue.Enqueue(smsg);
		}

		/// <summary>
		/// Some test code that may semi-accurately simulate a real network condition where small
		/// latency is introduced before a response to a FOTF file transfer is sent back.
		/// This is useful for testing ack codes at offsets greater than zero.
		/// </summary>
		public int SimulatedStringMsgDelay { get; set; }

		public void RaiseInputProcException(Exception ex)
		{
			if (InputProcException != null)
			{
				InputProcException(this, new ExceptionEventArgs(ex));
			}
		}
		/// <summary>
		/// InputProcException;
		/// </summary>
		public event EventHandler<ExceptionEventArgs> InputProcException;

		public void RaiseOutputProcException(Exception ex)
		{
			if (OutputProcException != null)
			{
				OutputProcException(this, new ExceptionEventArgs(ex));
			}
		}
		/// <summary>
		/// OutputProcException
		/// </summary>
		public event EventHandler<ExceptionEventArgs> OutputProcException;

		/// <summary>
		/// Returns true when a handler cancelled the loss.
		/// </summary>
		public bool RaiseLostHeartbeat()
		{
			CancelEventArgs e = new CancelEventArgs();
			if (LostHeartbeat != null)
			{
				LostHeartbeat(this, e);
			}
			return e.Cancel;
		}

		public void RaiseRegainedHeartbeat()
		{
			if (RegainedHeartbeat != null)
			{
				RegainedHeartbeat(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// LostHeartbeat;
		/// </summary>
		public event CancelEventHandler LostHeartbeat;

		/// <summary>
		/// RegainedHeartbeat;
		/// </summary>
		public event EventHandler RegainedHeartbeat;

		public void RaiseConnectionTypeChanged()
		{
			if (ConnectionTypeChanged != null)
			{
				ConnectionTypeChanged(this, EventArgs.Empty);
			}
		}
		/// <summary>
		/// ConnectionTypeChanged
		/// </summary>
		public event EventHandler ConnectionTypeChanged;

		#region ISCFDeviceInfo member

		/// <summary>
		/// HardwareID;
		/// </summary>
		public HardwareID HardwareID
		{
			get;
			set;
		}

		/// <summary>
		/// DeviceType;
		/// </summary>
		public SCFDeviceType DeviceType
		{
			get;
			set;
		}

		/// <summary>
		/// DeviceFamily;
		/// </summary>
		public DeviceFamily DeviceFamily
		{
			get;
			set;
		}

		/// <summary>
		/// Model;
		/// </summary>
		public string Model
		{
			get;
			set;
		}

		/// <summary>
		/// SerialNumber;
		/// </summary>
		public string SerialNumber
		{
			get;
			set;
		}

		/// <summary>
		/// FirmwareVersion;
		/// </summary>
		public Version FirmwareVersion
		{
			get;
			set;
		}

		public DateTime? CalibrationDate
		{
			get;
			set;
		}
		#endregion

		#region ISCFBinaryMsgStream members

		public void ShowDiagWindow(bool show)
		{

		}
		#endregion

		#region IDetachable members
		public void Detach(bool recursive = true) { }
		#endregion
	}
}
