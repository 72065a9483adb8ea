/*
 * Wraps a binary device message stream behind the device-interface contracts and routes messages
 * both ways. The base constructor builds an SCFMessageProcessor over the stream, subscribes to its
 * MessageReceived and builds a synchronizer that uses this object as both sender and receiver.
 * Incoming messages are rewrapped as Devices.InterfaceMessage and raised either on a thread-pool
 * thread or on the caller's thread, depending on DispatchMessageReceived. Outgoing messages get a
 * string header and pass through the processor, and most info properties and events forward
 * straight to the stream. The subclasses add constructors and fixed capability answers, and the
 * OPM variant turns off video-frame processing.
 */
using System;
using EVTARA.FIT.Devices;
using EVTARA.FIT.USBPowerMeter;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.Logging;
using System.ComponentModel;
using System.Threading;
using EVTARA.FIT.FiberChek;
using System.Windows.Forms;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.ObjectProxies;
using EVTARA.FIT.DotNetCommons.Threading;
using EVTARA.FIT.DotNetCommons.Collections;
using EVTARA.FIT.FiberChek.Microscopes;
using InterfaceMessage = EVTARA.FIT.Communication.ObjectProxies.InterfaceMessage;

namespace EVTARA.FIT.SmartClassFiber
{
    public class SCFDeviceInterfaceBase : ISCFDeviceInfo,
        IDeviceInterface,
        ISendMessage<InterfaceMessage>,
        IReceiveMessage<InterfaceMessage>
    {
        /// <summary>
        /// Assigned only by the byte-stream constructor, after the chained constructor has
        /// finished; it stays null when the object is built from a binary stream.
        /// </summary>
        IMessageStream<byte[]> _byteStream;
        /// <summary>
        /// Target of nearly every forwarding member. Detach sets it to null, so those members must
        /// not be used after a detach.
        /// </summary>
        ISCFBinaryMsgStream _binaryMsgStream;

        SCFMessageProcessor _msgProcessor;

        HardwareID _hardwareID;
        InterfaceMessageSynchronizer _synchronizer;

        /// <summary>
        /// The accessors hand the handler to the stream itself, so subscriptions live on the stream
        /// and not on this object.
        /// </summary>
        public event EventHandler<ExceptionEventArgs> InputProcException
        {
            add { _binaryMsgStream.InputProcException += value; }
            remove { _binaryMsgStream.InputProcException -= value; }
        }

        public event EventHandler<ExceptionEventArgs> OutputProcException
        {
            add { _binaryMsgStream.OutputProcException += value; }
            remove { _binaryMsgStream.OutputProcException -= value; }
        }

        /// <summary>
        /// The order matters: the processor must exist before the synchronizer, because the
        /// synchronizer's send and receive paths both go through _msgProcessor.
        /// </summary>
        public SCFDeviceInterfaceBase(ISCFBinaryMsgStream msgStream)
        {
            _binaryMsgStream = msgStream;

            _msgProcessor = new SCFMessageProcessor(_binaryMsgStream);
            // Detach removes a new delegate built from the same target and method, which compares
            // equal, so the unsubscribe matches this subscription.
            _msgProcessor.MessageReceived += new EventHandler<InterfaceMessage>(msgProcessor_InterfaceMessageReady);

            _hardwareID = COMPortStreamDiscovery.GetHardwareID(_binaryMsgStream.ConnectionString);

            // This object is both the sender and the receiver. Both routes lead to _msgProcessor,
            // so it must exist before this line.
            _synchronizer = new InterfaceMessageSynchronizer(this, this);

            // By default, handlers run on thread-pool threads rather than on the thread that
            // raised the processor's event.
            DispatchMessageReceived = true;
        }

        /// <summary>
        /// The chained constructor runs first on the binary stream that SCFBinaryMsgStream.Get
        /// returns, and only then is the raw byte stream stored.
        /// </summary>
        public SCFDeviceInterfaceBase(IMessageStream<byte[]> byteStream)
            : this(SCFBinaryMsgStream.Get(byteStream))
        {
            _byteStream = byteStream;
        }

        public bool DispatchMessageReceived { get; set; }

        void OnInterfaceMessageReceived(InterfaceMessageEventArgs args)
        {
            if (InterfaceMessageReceived != null)
                InterfaceMessageReceived(this, args);
        }

        /// <summary>
        /// Runs on a thread-pool thread. An exception from a handler is passed to the thread
        /// marshaller and rethrown there, so it is not left unhandled on the pool thread, which
        /// would end the process.
        /// </summary>
        void TryDispatchInterfaceMessage(object args)
        {
            try
            {
                OnInterfaceMessageReceived((InterfaceMessageEventArgs)args);
            }
            catch (Exception e)
            {
                ThreadMarshallerService.GetThreadMarshaller()
                    .InvokeAsync(new Action<Exception>(RethrowException), e);
            }
        }

        /// <summary>
        /// Runs on whatever thread the marshaller invokes on and wraps the handler's exception in a
        /// ThreadException.
        /// </summary>
        void RethrowException(Exception e)
        {
            throw new ThreadException(e);
        }

        void msgProcessor_InterfaceMessageReady(object sender, InterfaceMessage msg)
        {
            Devices.InterfaceMessage interfaceMessage = null;
            
            // VideoFrame messages use the two-argument constructor, so their HasError flag is not
            // carried over; all other headers keep it.
            if (msg.Header == "VideoFrame")
            {
                interfaceMessage = new Devices.InterfaceMessage("VideoFrame", msg.Payload);
            }
            else
            {
                interfaceMessage = new Devices.InterfaceMessage(msg.Header, msg.Payload, msg.HasError);
            }

            // When true, each message becomes its own work item, so handlers can run at the same
            // time and out of arrival order. When false, handlers run on the processor's thread
            // and their exceptions propagate to it.
            if (DispatchMessageReceived)
                ThreadPool.QueueUserWorkItem(
                    new WaitCallback(TryDispatchInterfaceMessage), 
                    new InterfaceMessageEventArgs(interfaceMessage));
            else
                OnInterfaceMessageReceived(new InterfaceMessageEventArgs(interfaceMessage));
        }

        #region IDeviceInfo Members

        public string ComPortName
        {
            get
            {
                return _binaryMsgStream.ConnectionString;
            }
        }

        public HardwareID HardwareID
        {
            get { return _hardwareID; }
        }

        public void Reconnect(IDeviceIOStream ioStream)
        {

        }

        internal void SetModelInfo(string modelInfo)
        {
            this.ModelInfo = modelInfo;
        }

        internal void ShowDiagWindow(bool show)
        {
            _binaryMsgStream.ShowDiagWindow(show);
        }

        internal SmartFiberDiag DiagWindow
        {
            get { return null; }
        }

        /// <summary>
        /// Passes through to the processor. OrcaOPMDevInterface sets it to false in both of its
        /// constructors.
        /// </summary>
        internal bool ProcessVideoFrames
        {
            get { return _msgProcessor.ProcessVideoFrames; }
            set { _msgProcessor.ProcessVideoFrames = value; }
        }

        #endregion
        #region IDeviceInterface Members

        public void Connect()
        {
            _binaryMsgStream.Open();
        }

        /// <summary>
        /// Detaches the stream instead of disposing it, then raises Disconnected. Dispose raises
        /// the same event, so calling both raises it twice.
        /// </summary>
        public void Disconnect()
        {
            _binaryMsgStream.Detach();

            if (Disconnected != null)
                Disconnected(this, EventArgs.Empty);
        }

        public bool IsConnected
        {
            // Both conditions must hold, so a disposed stream never counts as connected, even if
            // it still reports being open.
            get { return _binaryMsgStream.IsOpen && !_binaryMsgStream.IsDisposed; }
        }

        public bool IsDisposed
        {
            get { return _binaryMsgStream.IsDisposed; }
        }

        public object ConnectionPathID
        {
            get { return _binaryMsgStream.ConnectionString; }
        }

        public string ModelInfo { get; internal set; }

        public object Discoverer { get; protected set; }

        public event EventHandler Disconnected;

        #endregion
        #region ISendInterfaceMessage Members

        /// <summary>
        /// Returns false only when not connected. Otherwise it returns true even when nothing is
        /// sent. A string MessageType such as "X" is sent as header "X". A MessageType enum value
        /// is looked up in LegacyNamesMap. Any other type, or a lookup that yields null, sends
        /// nothing.
        /// </summary>
        public bool SendInterfaceMessage(Devices.InterfaceMessage msg)
        {
            if (!IsConnected)
                return false;

            string smartFiberMsg = null;

            if (msg.MessageType is string)
                smartFiberMsg = (string)msg.MessageType;
            else if(msg.MessageType is MessageType)
                smartFiberMsg = SCFMessageTypes.LegacyNamesMap.Get((MessageType)msg.MessageType);
                
            if (smartFiberMsg != null)
            {
                _msgProcessor.Send(new InterfaceMessage(smartFiberMsg, msg.Data));
            }
            
            return true;
        }

        #endregion
        #region IInterfaceMessageReceived Members

        public event EventHandler<InterfaceMessageEventArgs> InterfaceMessageReceived;

        #endregion
        #region IDisposable Members

        /// <summary>
        /// Disposes the stream but does not unsubscribe from the processor or set the field to
        /// null; Detach is the member that does those.
        /// </summary>
        public void Dispose()
        {
            if (_binaryMsgStream != null)
                _binaryMsgStream.Dispose();

            if (Disconnected != null)
                Disconnected(this, EventArgs.Empty);
        }

        #endregion
        #region IDetachable Members

        /// <summary>
        /// The processor is always unsubscribed and detached, and recursive is passed on to it. The
        /// stream is detached only when recursive is true, but the field is set to null in either
        /// case.
        /// </summary>
        public void Detach(bool recursive = true)
        {
            if (_msgProcessor != null)
            {
                _msgProcessor.MessageReceived -= new EventHandler<InterfaceMessage>(msgProcessor_InterfaceMessageReady);
                _msgProcessor.Detach(recursive);
            }

            if (_binaryMsgStream != null & recursive)
                _binaryMsgStream.Detach();

            _binaryMsgStream = null;
        }

        #endregion
        #region ISendMessage<InterfaceMessage> Members

        /// <summary>
        /// This explicit implementation and the explicit event below are the routes the
        /// synchronizer built in the constructor uses.
        /// </summary>
        void ISendMessage<InterfaceMessage>.Send(InterfaceMessage msg)
        {
            _msgProcessor.Send(msg);
        }

        #endregion
        #region IReceiveMessage<InterfaceMessage> Members

        /// <summary>
        /// Subscribers here get the processor's raw messages directly. They bypass the rewrapping
        /// and the DispatchMessageReceived threading choice.
        /// </summary>
        event EventHandler<InterfaceMessage> IReceiveMessage<InterfaceMessage>.MessageReceived
        {
            add { _msgProcessor.MessageReceived += value; }
            remove { _msgProcessor.MessageReceived -= value; }
        }

        #endregion

        public InterfaceMessageSynchronizer Synchronizer
        {
            get { return _synchronizer; }
        }

        #region SmartFiber Additions

        public SCFStringMsgSynchronizer StringMsgSynchronizer
        {
            get { return _msgProcessor.StringMsgSynchronizer; }
        }

        public SCFStringMsgStream StringMsgStream
        {
            get { return _msgProcessor.StringMsgStream; }
        }

        public ConnectionType ConnectionType
        {
            get { return _binaryMsgStream.ConnectionType; }
        }

        public event CancelEventHandler LostHeartbeat
        {
            add { _binaryMsgStream.LostHeartbeat += value; }
            remove { _binaryMsgStream.LostHeartbeat -= value; }
        }

        public event EventHandler RegainedHeartbeat
        {
            add { _binaryMsgStream.RegainedHeartbeat += value; }
            remove { _binaryMsgStream.RegainedHeartbeat -= value; }
        }

        public event EventHandler ConnectionTypeChanged
        {
            add { _binaryMsgStream.ConnectionTypeChanged += value; }
            remove { _binaryMsgStream.ConnectionTypeChanged -= value; }
        }

        #endregion

        #region ISCFDeviceInfo Members

        public ISCFBinaryMsgStream MsgStream
        {
            get { return _binaryMsgStream; }
        }

        public SCFDeviceType DeviceType
        {
            get { return _binaryMsgStream.DeviceType; }
        }

        public DeviceFamily DeviceFamily
        {
            get { return _binaryMsgStream.DeviceFamily; }
        }

        public string Model
        {
            get { return _binaryMsgStream.Model; }
        }

        public Version FirmwareVersion
        {
            get { return _binaryMsgStream.FirmwareVersion; }
        }

        public string SerialNumber
        {
            get { return _binaryMsgStream.SerialNumber; }
        }

        public DateTime? CalibrationDate
        {
            get { return _binaryMsgStream.CalibrationDate; }
        }

        #endregion

    }

    /// <summary>
    /// Adds no members; the Orca subclasses derive from it, while the Dolphin interface derives
    /// from the base directly.
    /// </summary>
    public class OrcaDevInterface : SCFDeviceInterfaceBase
    {
        public OrcaDevInterface(ISCFBinaryMsgStream msgStream)
            : base(msgStream)
        {
        }

        public OrcaDevInterface(IMessageStream<byte[]> byteStream)
            : base(byteStream)
        {
        }
    }

    public class OrcaOPMDevInterface : OrcaDevInterface,
        IOPMDeviceInterface
    {
        public OrcaOPMDevInterface(ISCFBinaryMsgStream msgStream)
            : base(msgStream)
        {
            // Set after the base constructor has created the processor, so it overrides whatever
            // default the processor has.
            this.ProcessVideoFrames = false;
        }

        public OrcaOPMDevInterface(IMessageStream<byte[]> byteStream)
            : base(byteStream)
        {
            this.ProcessVideoFrames = false;
        }

        #region IOPMDeviceInterface Members

        /// <summary>
        /// Fixed answers for this device class; none of them read the stream.
        /// </summary>
        public bool PerformUnlock
        {
            get { return false; }
        }

        public bool IsORCA
        {
            get { return true; }
        }

        public bool IsOLP87
        {
            get { return false; }
        }

        public event EventHandler Reconnected;

        #endregion
    }

    public class DolphinDevInterface : SCFDeviceInterfaceBase,
        IMicroscopeDevInterface
    {
        public DolphinDevInterface(ISCFBinaryMsgStream msgStream)
            : base(msgStream)
        {
        }

        public DolphinDevInterface(IMessageStream<byte[]> byteStream)
            : base(byteStream)
        {
        }
    }

    public class OrcaPCMDevInterface : OrcaDevInterface,
        IMicroscopeDevInterface
    {
        public OrcaPCMDevInterface(ISCFBinaryMsgStream msgStream)
            : base(msgStream)
        {
        }

        public OrcaPCMDevInterface(IMessageStream<byte[]> byteStream)
            : base(byteStream)
        {
        }
    }

    public class OrcaBTMDevInterface : OrcaDevInterface,
        IMicroscopeDevInterface
    {
        public OrcaBTMDevInterface(ISCFBinaryMsgStream msgStream)
            : base(msgStream)
        {
        }

        public OrcaBTMDevInterface(IMessageStream<byte[]> byteStream)
            : base(byteStream)
        {
        }

        /// <summary>
        /// Reads DeviceType from the stream on every call. For example, FiberChek or FVAi_2400
        /// gives true, and any type outside the eight listed gives false.
        /// </summary>
        public bool SupportsAutoFocus
        {
            get
            {
                switch (DeviceType)
                {
                    case SCFDeviceType.FVAi_2400:
                    case SCFDeviceType.FVAi_2400_L:
                    case SCFDeviceType.FVAi_2200:
                    case SCFDeviceType.FVAi_2080:
                    case SCFDeviceType.FVAi_2030:
                    case SCFDeviceType.FiberChek:
                    case SCFDeviceType.Sidewinder:
                    case SCFDeviceType.FVAm_1000:
                        return true;
                    default:
                        return false;
                }


            }
        }
    }
}
