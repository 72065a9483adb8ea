using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.Adapters;
using EVTARA.FIT.Communication.Discovery;
using EVTARA.FIT.Communication.Streams;
using EVTARA.FIT.Devices;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.DotNetCommons.Threading;
using EVTARA.FIT.Logging;
using System.Timers;
using System.Threading;
using System.ComponentModel;
using EVTARA.FIT.DotNetCommons.Collections;

namespace EVTARA.FIT.SmartClassFiber
{
	/// <summary>
	/// One instance per connection string, obtained through Get; the constructor is private so the
	/// shared map stays the only source.
	/// </summary>
	public class SCFBinaryMsgStream : StreamAdapter<SCFBinaryMessage, SCFBinaryMessage>,
		ISCFBinaryMsgStream

	{
		#region statics

		private static readonly ILogger Logger = LoggingService.GetLogger(typeof(SCFBinaryMsgStream));
		private static readonly byte[] NOPBytes = Encoding.ASCII.GetBytes("\rNOP\r");
		private static bool _IsDiagWindowEnabled = true;
		private static bool _IsTraceLoggingEnabled_Global = true;
		private static bool _LogHeartbeatOnShift = false;

		private static Dictionary<string, SCFBinaryMsgStream> _StreamMap = new Dictionary<string, SCFBinaryMsgStream>();
		private static object _SLock = new object();

		/// <summary>
		/// Returns the existing stream for this connection string or builds one; two calls with the
		/// same string share one object and one parser chain.
		/// </summary>
		public static SCFBinaryMsgStream Get(IMessageStream<byte[]> byteStream)
		{
			SCFBinaryMsgStream scfMsgStream = null;
			lock (_SLock)
			{
				if (_StreamMap.ContainsKey(byteStream.ConnectionString))
				{
					scfMsgStream = _StreamMap[byteStream.ConnectionString];
				}
				else
				{
					scfMsgStream = new SCFBinaryMsgStream(byteStream);
					// The map entry is removed and disposed when the byte stream itself is
					// disposed, so a reconnect under the same string gets a fresh instance.
					byteStream.Disposed += byteStream_Disposed;
					_StreamMap.Add(byteStream.ConnectionString, scfMsgStream);
				}
			}
			return scfMsgStream;
		}

		private static void byteStream_Disposed(object sender, EventArgs e)
		{
			IMessageStream<byte[]> byteStream = (IMessageStream<byte[]>)sender;
			// Unsubscribes first so a second Disposed raise cannot dispose the same entry twice.
			byteStream.Disposed -= byteStream_Disposed;

			string key = byteStream.ConnectionString;

			lock (_SLock)
			{
				if (_StreamMap.ContainsKey(key))
				{
					// Dispose runs inside the lock, and OnDispose takes the same lock again; this
					// works only because Monitor locks are reentrant on one thread.
					_StreamMap[key].Dispose();
					_StreamMap.Remove(key);
				}
			}
		}

		/// <summary>
		/// Returns an array of all streams that are still alive.  If have been disposed or 
		/// disconnected, they will not be included in the array, even though the references exist.
		/// There will be no duplicate streams.
		/// </summary>
		/// <returns></returns>
		public static SCFBinaryMsgStream[] GetAllStreams()
		{
			SCFBinaryMsgStream[] returnValue;
			lock (_SLock)
			{
				returnValue = _StreamMap.Values.ToArray();
			}
			return returnValue;
		}
		#endregion

		private IMessageStream<byte[]> _innerByteStream;
		private ByteStreamLoggingAdapter _loggingAdapter;
		private QueuedStreamAdapter<byte[]> _queuedAdapter;
		private SCFByteStreamParser _parser;
		private string _connectionString;
		private ConnectionType _connectionType;
		private SmartFiberDiag _diagWindow;
		private HardwareID _hardwareID;

		private SCFBinaryMsgStream(IMessageStream<byte[]> byteStream)
		{
			_innerByteStream = byteStream;
			// Records receive time on raw bytes, before parsing, so a long image transfer still
			// counts as activity for the heartbeat check.
			_innerByteStream.MessageReceived += innerByteStream_MessageReceived;

			_loggingAdapter = new ByteStreamLoggingAdapter(byteStream, byteStream.ConnectionString ?? "NULL");
			_loggingAdapter.TrimChars = new char[] { '\r', '\n' };
			_loggingAdapter.FormatAsHex = true;
			_loggingAdapter.FilterNonASCIIArrays = true;
			_loggingAdapter.MaxArrayLength = 256;
			// Hex logging is built into the chain but starts off; enabling it later needs no
			// rebuild of the chain.
			_loggingAdapter.IsEnabled = false;

			// Chain order is byte stream, logging, queue, parser, so parsing and sending run on
			// the queue threads rather than the caller's.
			_queuedAdapter = new QueuedStreamAdapter<byte[]>(_loggingAdapter);
			_parser = new SCFByteStreamParser(_queuedAdapter);
			_connectionString = byteStream.ConnectionString;
			_connectionType = byteStream.ConnectionType;
			// Progress messages are enabled only for serial links.
			_parser.EnableProgressMessages = (_connectionType == ConnectionType.Serial);

			AdaptProtected(_parser);

			if (IsDiagWindowEnabled)
			{
				var tm = ThreadMarshallerService.GetThreadMarshaller();
				// The diag window is created asynchronously on the UI thread, so _diagWindow stays
				// null for a short time after construction and every use checks for null.
				tm.InvokeAsync(new Action(() =>
				{
					_diagWindow = new SmartFiberDiag();
					_diagWindow.MsgStream = this;
				}));
			}

			if (byteStream.Properties != null)
			{
				if (byteStream.Properties.ContainsKey("HardwareID"))
				{
					object hw = byteStream.Properties["HardwareID"];
					if (hw is HardwareID)
					{
						_hardwareID = (HardwareID)hw;
					}
				}

				if (byteStream.Properties.ContainsKey("DeviceFamily"))
				{
					object df = byteStream.Properties["DeviceFamily"];
					if (df is DeviceFamily)
					{
						_deviceFamily = (DeviceFamily)df;
					}
				}
			}
		}

		private void innerByteStream_MessageReceived(object sender, byte[] msg)
		{
			// Environment.TickCount wraps about every 24.9 days; the heartbeat check uses
			// differences between these values.
			_lastMsgReceivedTime = Environment.TickCount;
		}

		public bool QueueSentMessages
		{
			get { return _queuedAdapter.QueueSentMessages; }
			set { _queuedAdapter.QueueSentMessages = value; }
		}

		public override string ConnectionString
		{
			get { return _connectionString; }
		}

		public override ConnectionType ConnectionType
		{
			get { return _connectionType; }
		}

		// Show output in the diagonostic window
		protected override void OnInnerMessageReceived(SCFBinaryMessage msg)
		{
			// Determine message type, convert msg to a string, and log the received message
			// via the various logging APIs.
			LogIncomingMessage(msg);

			// We're done with received msgs.  Forward it to the public event
			RaiseOuterMessageReceived(msg);

			_lastMsgReceivedTime = Environment.TickCount;

			// Finally release our hanging onto the msg payload, once we're beyond it's usefulness
			ByteArrayPool.Release(msg.Payload);
		}

		public override void Send(SCFBinaryMessage msg)
		{
			LogOutgoingMessage(msg);

			// LogOutgoingMessage returns early on null, so the null check can sit after it without
			// a crash there.
			if (msg == null) throw new ArgumentNullException("msg");

			if (InnerStream == null)
			{
				Logger.Warn("Cannot send message because InnerStream is null.");
				return;
			}

			InnerStream.Send(msg);

			// Send a NOP immediately after any messages that are a multiple of 64, to ensure
			// that Shasta does not send a short packet.  This won't affect other devices,
			// and makes all communication work better with Shasta.
			if (msg.Payload.Length % 64 == 0)
			{
				this.Send(new SCFBinaryMessage(0, NOPBytes));
			}
		}

		#region InputProcException, OutputProcException

		public event EventHandler<ExceptionEventArgs> InputProcException
		{
			add { _queuedAdapter.ReceiveQueueException += value; }
			remove { _queuedAdapter.ReceiveQueueException -= value; }
		}

		public event EventHandler<ExceptionEventArgs> OutputProcException
		{
			add { _queuedAdapter.SendQueueException += value; }
			remove { _queuedAdapter.SendQueueException -= value; }
		}
		#endregion

		public static bool IsDiagWindowEnabled 
		{
			get { return _IsDiagWindowEnabled; }
			set { _IsDiagWindowEnabled = value; }
		}

		public static bool IsTraceLoggingEnabled_Global
		{
			get { return _IsTraceLoggingEnabled_Global; }
			set { _IsTraceLoggingEnabled_Global = value; }
		}
		bool _isTraceLoggingEnabled = true;

		public bool IsTraceLoggingEnabled
		{
			get { return _isTraceLoggingEnabled; }
			set { _isTraceLoggingEnabled = value; }
		}

		public static bool LogHeartbeatOnShift
		{
			get 
			{
				return _LogHeartbeatOnShift; 
			}
			set
			{
				_LogHeartbeatOnShift = value; 
			}
		}

		private void LogIncomingMessage(SCFBinaryMessage msg)
		{
			if (msg == null || msg.Payload == null) return;

			ushort msgType = 0;
			// Header may arrive boxed as byte or ushort; any other type leaves msgType at 0, which
			// matches none of the cases below.
			if (msg.Header is byte) msgType = (byte)msg.Header;
			if (msg.Header is ushort) msgType = (ushort)msg.Header;

			// Do not log ProgressMessage, beacuse they are so numerous
			if (msgType == 86)
			{
				return;
			}

			string msgAsStr = null;
			if (msgType == 78 ||
				msgType == 84)
			{
				msgAsStr = Encoding.ASCII.GetString(msg.Payload).Trim();
				bool doLog = true;
				if (LogHeartbeatOnShift)
				{
					if (Control.ModifierKeys == Keys.Shift)
					{
						doLog = false;
					}
				}
				// Heartbeat echoes are dropped from logging unless LogHeartbeatOnShift is set and
				// Shift is held. The non-short-circuit & evaluates both sides, which gives the
				// same result here.
				if (msgAsStr == "ECH = HB" & doLog) return;

				// Display output in the diagonostic window
				if (_diagWindow != null)
				{
					_diagWindow.WriteOutput(msgAsStr);
				}
			}

			// SmallImage, LargeImage, FeatureMap.  Just log a message with these
			// messages.  Otherwise, the diagnostic window appears frozen while receiving
			// these messages, until the Shasta GUI has been opened.
			if (IsTraceLoggingEnabled && IsTraceLoggingEnabled_Global)
			{
				switch (msgType)
				{
					case 83:
						msgAsStr = string.Format("[StillImage: {0} bytes]", msg.Payload.Length);
						break;
					case 70:
						msgAsStr = string.Format("[FeatureMap: {0} bytes]", msg.Payload.Length);
						break;
					case 73:
						msgAsStr = string.Format("[InspectionReport: {0} bytes]", msg.Payload.Length);
						break;
					case 76:
						byte fileTransferMsgType = 0;
						if (msg.Payload.Length > 0)
						{
							fileTransferMsgType = msg.Payload[0];
						}
						string name = "<unknown>";
						// Name is taken from bytes 1 to 13 and cut at the first NUL; a payload of
						// 13 bytes or fewer logs "<unknown>".
						if (msg.Payload.Length >= 14)
						{
							name = Encoding.UTF8.GetString(msg.Payload, 1, 13);
							if (name.IndexOf('\0') >= 0)
							{
								name = name.Substring(0, name.IndexOf('\0'));
							}
						}
						msgAsStr = string.Format(
							"[FileMessage: {0} bytes. Type = 0x{1:X2}, Name = \"{2}\"]",
							msg.Payload.Length,
							fileTransferMsgType,
							name);
						break;
					case 80:
						msgAsStr = string.Format("[PowerMeterData: {0} bytes]", msg.Payload.Length);
						break;
				}

				// Log the message via the regular logging API.
				if (msgAsStr != null)
				{
					Logger.Trace(ConnectionString + ": Read:  " + msgAsStr);
				}
			}

			// Log message to the custom data logger, if it exists.
			// If a byte array message type is encountered, don't log it with detail here because
			// it is already trace logged and hex dumped by an underlying logging adapter.
			if (MessageLogger != null && msgAsStr != null)
			{
				MessageLogger.LogReceivedMessage(ConnectionString, msgAsStr, (byte)msgType, msg.Payload);
			}
		}

		private void LogOutgoingMessage(SCFBinaryMessage msg)
		{
			if (msg == null || msg.Payload == null) return;

			// Convert msg to a string.  Log messages that can be easily converted to string format,
			// and log probable string format
			string msgAsStr = null;
			// Reference comparison of boxed objects: it matches only when the caller passed this
			// same boxed instance or the interned literal, not an equal value boxed elsewhere.
			if (msg.Header == (object)SmartFiberMessageTypes.UploadPayload ||
				msg.Header == (object)"UploadPayload" )
			{
				msgAsStr = string.Format("[Upload: {0} bytes]", msg.Payload.Length);
			}
			else
			{
				msgAsStr = Encoding.ASCII.GetString(msg.Payload).Trim();
			}

			bool doLog = true;
			if (LogHeartbeatOnShift)
			{
				if (Control.ModifierKeys == Keys.Shift)
				{
					doLog = false;
				}
			}
			// The outgoing heartbeat text is "ECH HB", unlike the incoming reply "ECH = HB"
			// checked above.
			if (msgAsStr == "ECH HB" & doLog) return;

			// Display output in the diagonostic window
			if (_diagWindow != null)
			{
				_diagWindow.WriteOutgoingOutput(msgAsStr);
			}

			// Log message via the regular logging API.
			if (IsTraceLoggingEnabled && IsTraceLoggingEnabled_Global)
			{
				Logger.Trace(ConnectionString + ": Write: " + msgAsStr);
			}

			// Log message to the custom data logger, if it exists.
			if (MessageLogger != null)
			{
				MessageLogger.LogSentMessage(ConnectionString, msgAsStr, msg.Header, msg.Payload);
			}
		}

		public void ShowDiagWindow(bool show)
		{
			if (_diagWindow != null)
			{
				// Shown and hidden on the marshaller's thread, which made the window and pumps it.
				var tm = ThreadMarshallerService.GetThreadMarshaller();
				if(show)
					tm.InvokeAsync(new Action(_diagWindow.Show));
				else
					tm.InvokeAsync(new Action(_diagWindow.Hide));
			}
		}

		internal SmartFiberDiag DiagWindow
		{
			get { return _diagWindow; }
		}

		public ISCFMessageLogger MessageLogger
		{
			get;
			set;
		}

		#region Loose Ends

		protected override void OnDispose()
		{
			// Dispose of the diagnostic output window
			if (_diagWindow != null)
			{
				if (_diagWindow.IsLoaded)
				{
					// A loaded window is disposed on its own UI thread through BeginInvoke, since
					// Dispose can be called from the timer thread.
					_diagWindow.BeginInvoke(new Action<IDisposable>(
						delegate(IDisposable d) { d.Dispose(); }), _diagWindow);
				}
				else
				{
					_diagWindow.Dispose();
				}
				_diagWindow = null;
			}

			lock (_SLock)
			{
				// Also removed in byteStream_Disposed; Remove on a missing key is harmless, so
				// either order works.
				_StreamMap.Remove(ConnectionString);
			}

			// Dispose of the heartbeat timer
			if (_pulseTimer != null)
			{
				_pulseTimer.Stop();
				_pulseTimer.Dispose();
				_pulseTimer = null;
			}

			// Clean up the stream chain held by this object
			if (_innerByteStream != null)
			{
				_innerByteStream.MessageReceived -= innerByteStream_MessageReceived;
			}

			if (_queuedAdapter != null)
			{
				_queuedAdapter.Dispose();
			}
		}

		public override void Detach(bool recursive = true)
		{
			base.Detach(recursive);

			lock (_SLock)
			{
				_StreamMap.Remove(ConnectionString);
			}
		}

		public IMessageStream<byte[]> InnerByteStream
		{
			get
			{
				return _innerByteStream;
			}
		}

		public string Model { get; internal set; }

		public string SerialNumber { get; internal set; }

		public Version FirmwareVersion { get; internal set; }

		SCFDeviceType _deviceType;

		public SCFDeviceType DeviceType
		{
			get { return _deviceType; }
			internal set 
			{
				_deviceType = value;
				if (this.DiagWindow != null)
				{
					DiagWindow.UpdateTitle();
				}
			}
		}

		DeviceFamily _deviceFamily;

		public DeviceFamily DeviceFamily
		{
			get { return _deviceFamily; }
			internal set { _deviceFamily = value; }
		}

		DateTime? IDeviceInfo.CalibrationDate
		{
			get { throw new NotSupportedException(); }
		}

		public bool IsNotResponding { get; internal set; }
		#endregion

		#region IHeartbeat

		public event System.ComponentModel.CancelEventHandler LostHeartbeat;
		public event EventHandler RegainedHeartbeat;

		bool _heartbeatEnabled = false;
		/// <summary>
		/// Enables and disables sending a keep-alive message to the device.
		/// </summary>
		public bool IsHeartbeatEnabled
		{
			get { return _heartbeatEnabled; }
			set
			{
				// Setting the same value again does nothing, so the skip count is not reset and no
				// extra pulse goes out.
				if (_heartbeatEnabled != value)
				{
					_heartbeatEnabled = value;
					if (_heartbeatEnabled)
					{
						if (_pulseTimer == null)
						{
							// The interval is read only when the timer is first created; changes
							// after that go through HeartbeatIntervalMS.
							_pulseTimer = new System.Timers.Timer(HeartbeatIntervalMS);
							_pulseTimer.Elapsed += pulseTimer_Elapsed;
						}
						_skippedHeartbeatCount = 0;
						_pulseTimer.Start();
						SendPulse();
					}
					else
					{
						// A pulse that is already running can still restart the timer;
						// pulseTimer_Elapsed returns early once _heartbeatEnabled is false. The timer is
						// gone once the stream is disposed.
						if (_pulseTimer != null)
							_pulseTimer.Stop();
					}
				}
			}
		}

		bool _heartbeatPaused = false;
		/// <summary>
		/// This is intended to pause the heartbeat when a test is running, since
		/// a heartbeat test while a test is running may cause Shasta to lose communication
		/// with the SmartClass, due to a heartbeat beeing sent while the SmartClass
		/// is wrapped up in the middle of some other procedure.
		/// 
		/// In this case, any previous heartbeat messages which have not been
		/// replied are cleared.
		/// 
		/// Setting this to false prior to a test and setting back to true after the test
		/// should be more reliable.
		/// </summary>
		public bool IsHeartbeatPaused
		{
			get { return _heartbeatPaused; }
			set
			{
				if (_heartbeatPaused != value)
				{
					_heartbeatPaused = value;
					if (_heartbeatEnabled && _pulseTimer != null)
					{
						if (_heartbeatPaused)
						{
							// Suspend heartbeat pulses
							_pulseTimer.Stop();
						}
						else
						{
							// Resume heartbeat pulses
							_skippedHeartbeatCount = 0;
							_pulseTimer.Start();
							SendPulse();
						}
					}
				}
			}
		}

		int _heartbeatIntervalMS = 1500;

		/// <summary>
		/// How often heartbeat messages are sent.
		/// Must call IsHeartbeatEnabled prior to using this value.
		/// </summary>
		public int HeartbeatIntervalMS
		{
			get { return _heartbeatIntervalMS; }
			set
			{
				if (_heartbeatIntervalMS != value)
				{
					int oldValue = _heartbeatIntervalMS;
					_heartbeatIntervalMS = value;
					if (_pulseTimer != null)
					{
						// Changing Interval on a running System.Timers.Timer restarts its count
						// from now.
						_pulseTimer.Interval = _heartbeatIntervalMS;

						// If the new heartbeat interval is less than the old,
						// fire a pulse now, otherwise, the next pulse will
						// not occur until the timer interval expires after
						// the last occurring heartbeat.  This will create
						// loss of heartbeat warnings, but NOT a disconnection.
						// No pulse goes out while the heartbeat is disabled or paused.
						if (_heartbeatIntervalMS < oldValue && _heartbeatEnabled && !_heartbeatPaused)
						{
							SendPulse();
						}
					}
				}
			}
		}

		/// <summary>
		/// The number of consecutive skipped heartbeats.  Note lost heartbeats are
		/// designed to not disconnect, which is why the count is necessary.
		/// </summary>
		int _skippedHeartbeatCount;
		/// <summary>
		/// The number of heartbeat messages that can be missed before the loss of 
		/// heartbeat is determined and the this object is disconnected.
		/// </summary>
		const int MaxSkippedHeartbeats = 2;

		/// <summary>
		/// The timer is stopped on entry and restarted only in the paths that keep the heartbeat
		/// alive, so one tick handles one pulse at a time.
		/// </summary>
		private void pulseTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// Prevent the closed callback from being entered again
			_pulseTimer.Stop();

			// Check for heartbeat enabled
			if (!_heartbeatEnabled || _heartbeatPaused) return;

			// Check if last msg received was around the time a pulse was
			// sent.  It is important not to count skipped heartbeats here,
			// because we would count skipped heartbeats incorrectly if
			// the system had been busy processing SmallImages, LargeImages,
			// StillImages, or whatnot.
			int lastPulseTime = _lastPulseTime;
			int lastMsgReceivedTime = _lastMsgReceivedTime;
			// Int32.MaxValue means no reply since the last pulse, so the Min below falls back to
			// time since the last message.
			int timeBetweenPingAndMsgReceived = Int32.MaxValue;
			if (lastMsgReceivedTime > lastPulseTime)
			{
				// It is possible that the last msg receive time is
				// after the last pulse time while Shasta is busy 
				// transferring an image.
				timeBetweenPingAndMsgReceived = lastMsgReceivedTime - lastPulseTime;
			}

			// It is this value that says whether the device is really there or not, 
			// DO NOT change this value
			int timeSinceLastMsgReceived = (Environment.TickCount - lastMsgReceivedTime);

			// With the default 1500 ms the limit is 1600 ms; for example, a last message 1200 ms
			// ago passes even when it came before the pulse.
			if (Math.Min(timeBetweenPingAndMsgReceived, timeSinceLastMsgReceived) <=
				(HeartbeatIntervalMS + 100))
			{
				if (_skippedHeartbeatCount != 0)
				{
					if (RegainedHeartbeat != null)
					{
						RegainedHeartbeat(this, EventArgs.Empty);
					}
				}
				_skippedHeartbeatCount = 0;
				_pulseTimer.Start();
				SendPulse();
			}
			else
			{
				_skippedHeartbeatCount++;
				// With MaxSkippedHeartbeats = 2 the first miss only logs, and the second raises
				// LostHeartbeat.
				if (_skippedHeartbeatCount < MaxSkippedHeartbeats)
				{
					Logger.Debug("{0} - Skipped {1} heartbeat{2}", ConnectionString, _skippedHeartbeatCount, _skippedHeartbeatCount > 1 ? "s" : "");
					_pulseTimer.Start();
					SendPulse();
				}
				else
				{
					CancelEventArgs ea = new CancelEventArgs(false);
					if (LostHeartbeat != null)
					{
						LostHeartbeat(this, ea);
					}
					// A handler that cancels keeps the link and resets the count to zero.
					if (ea.Cancel)
					{
						Logger.Debug("{0} - Lost heartbeat, but event was canceled. Restarting heartbeat...", ConnectionString);
						_skippedHeartbeatCount = 0;
						_pulseTimer.Start();
						SendPulse();
					}
					else
					{
						Logger.Debug("{0} - Lost heartbeat", ConnectionString);
						// The flag is set on the byte stream before Dispose so code handling the
						// disposal can tell a heartbeat loss apart from a normal close; a byte stream
						// without properties is closed all the same.
						if (this._innerByteStream.Properties != null)
							this._innerByteStream.Properties["LostHeartbeat"] = true;
						this.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// The timestamp is taken before Send so a reply cannot be stamped earlier than its pulse.
		/// </summary>
		private void SendPulse()
		{
			// use tick count, not datetime, because DateTime.Now is not as accurate as Environment.Tickcount
			_lastPulseTime = Environment.TickCount;

			// Optimization: Pre-allocate a buffer for pulse messages.
			this.Send(new SCFBinaryMessage(null, PulseBytes));
		}

		/// <summary>
		/// The null header makes LogIncomingMessage treat this as type 0; outgoing, the payload
		/// trims to "ECH HB", the value filtered from the log.
		/// </summary>
		static readonly byte[] PulseBytes = Encoding.UTF8.GetBytes("\rECH HB\r");

		System.Timers.Timer _pulseTimer;
		int _lastPulseTime = 0;
		int _lastMsgReceivedTime = 0;
		#endregion
		
		public event EventHandler ConnectionTypeChanged;

		public HardwareID HardwareID
		{
			get
			{
				return _hardwareID;
			}
		}
	}
}
