using System;
using System.Collections.Generic;

using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.ObjectProxies;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.DotNetCommons.Collections;
using EVTARA.FIT.DotNetCommons.Threading;
using EVTARA.FIT.FiberChek.Microscopes;
using EVTARA.FIT.Logging;
using EVTARA.FIT.Devices;
using System.Threading;
using InterfaceMessage = EVTARA.FIT.Communication.ObjectProxies.InterfaceMessage;

namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// Encapsulates an SCF device interface. 
    /// </summary>
    public class SCFDeviceInterfaceBase2 : IObjectInterface, IDeviceInterface
    {
        IMessageStream<byte[]> _byteStream;
        SCFBinaryMsgStream _binaryMsgStream;
        SCFMessageProcessor _msgProcessor;
        InterfaceMessageSynchronizer _synchronizer;

        /// <summary>
        /// Gets or sets a value indicating whether {see cref="MessageReceived"/> is dispatched on a separate thread. True by default.
        /// </summary>
        public bool DispatchMessageReceived { get; set; }

        IDictionary<string, object> _auxInfo;

        /// <summary>
        /// Occurs when an exception is raised while processing input.
        /// </summary>
        public event EventHandler<ExceptionEventArgs> InputProcException
        {
            // Forwarded to the binary stream, which Dispose sets to null, so subscribe and
            // unsubscribe before disposing.
            add { _binaryMsgStream.InputProcException += value; }
            remove { _binaryMsgStream.InputProcException -= value; }
        }

        /// <summary>
        /// Occurs when an exception is raised while processing output.
        /// </summary>
        public event EventHandler<ExceptionEventArgs> OutputProcException
        {
            add { _binaryMsgStream.OutputProcException += value; }
            remove { _binaryMsgStream.OutputProcException -= value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SCFDeviceInterfaceBase2"/> class.
        /// </summary>
        /// <param name="byteStream">The byte stream.</param>
        public SCFDeviceInterfaceBase2(IMessageStream<byte[]> byteStream)
        {
            // Stacks the layers as bytes, then SCF binary messages, then interface messages. The
            // processor subscription is in place before Open, so no message arrives unhandled.
            _byteStream = byteStream;
            _binaryMsgStream = SCFBinaryMsgStream.Get(byteStream);
            _msgProcessor = new SCFMessageProcessor(_binaryMsgStream);
            _msgProcessor.MessageReceived += msgProcessor_InterfaceMessageReady;
            _auxInfo = new Dictionary<string, object>();

            _synchronizer = new InterfaceMessageSynchronizer(this);
            // Off-thread dispatch is the default. With false, handlers run on the thread that
            // delivers processor messages, and their exceptions reach it.
            DispatchMessageReceived = true;
        }

        /// <summary>
        /// Called when the interface message is ready to be parsed and dispatched to clients.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EVTARA.FIT.Communication.ObjectProxies.InterfaceMessage"/> instance containing the event data.</param>
        void msgProcessor_InterfaceMessageReady(object sender, InterfaceMessage e)
        {
            if (DispatchMessageReceived)
            {
                // Queued work items may run concurrently, so handlers can see messages out of
                // order.
                ThreadPool.QueueUserWorkItem(TryDispatchInterfaceMessage, e);
            }
            else
            {
                OnInterfaceMessageReceived(e);
            }
        }

        /// <summary>
        /// Fires <see cref="MessageReceived"/> event handler.
        /// </summary>
        /// <param name="msg">The interface message.</param>
        private void OnInterfaceMessageReceived(InterfaceMessage msg)
        {
            // New-style subscribers run first, then legacy subscribers, which only see messages
            // that have a legacy mapping.
            if (MessageReceived != null)
            {
                MessageReceived(this, msg);
            }
            if (_legacyIntMsgReceivedHandlers != null)
            {
                var legacyMsg = ToLegacyMessage(msg);
                if (legacyMsg != null)
                {
                    _legacyIntMsgReceivedHandlers(this, new InterfaceMessageEventArgs(legacyMsg));
                }
            }
        }

        /// <summary>
        /// Invokes <see cref="OnInterfaceMessageReceived"/> within a try/catch block.
        /// </summary>
        /// <param name="args">Argument the interface message.</param>
        void TryDispatchInterfaceMessage(object args)
        {
            try
            {
                OnInterfaceMessageReceived((InterfaceMessage)args);
            }
            catch (Exception e)
            {
                // An exception escaping a thread-pool work item would end the process, so it is
                // handed to the thread marshaller and rethrown there as a ThreadException.
                ThreadMarshallerService.GetThreadMarshaller().InvokeAsync(new Action<Exception>(RethrowException), e);
            }
        }

        /// <summary>
        /// Rethrows the specified <paramref name="e"/>.
        /// </summary>
        /// <param name="e">The exception.</param>
        private void RethrowException(Exception e)
        {
            throw new ThreadException(e);
        }

        /// <summary>
        /// The name of the port where the device is connected
        /// </summary>
        public string ComPortName
        {
            get { return _binaryMsgStream.ConnectionString; }
        }

        /// <summary>
        /// Gets or sets the serial number of the device.
        /// </summary>
        /// <value>The serial number.</value>
        public string SerialNumber { get; set; }

        internal void SetModelInfo(string modelInfo)
        {
            ModelInfo = modelInfo;
        }

        /// <summary>
        /// Has no effect.
        /// </summary>
        /// <param name="show">Ignored.</param>
        internal void ShowDiagWindow(bool show)
        {
        }

        /// <summary>
        /// Used for debugging only -- should not be called unless you are trying to see 
        /// raw image frames.
        /// </summary>
        /// <value><c>true</c> if [process video frames]; otherwise, <c>false</c>.</value>
        internal bool ProcessVideoFrames
        {
            // Delegates to the processor; OrcaOPMDevInterface2 turns it off in its constructor.
            get { return _msgProcessor.ProcessVideoFrames; }
            set { _msgProcessor.ProcessVideoFrames = value; }
        }

        #region IObjectInterface Members
        /// <summary>
        /// Gets the message synchronizer used to query the interface and wait for responses.
        /// </summary>
        public InterfaceMessageSynchronizer Synchronizer
        {
            get { return _synchronizer; }
        }

        IDictionary<string, object> _properties;
	    /// <summary>
	    /// Gets the properties.
	    /// </summary>
	    /// <value>The properties.</value>
	    public IDictionary<string, object> Properties
	    {
	        get 
			{ 
				// Created on first access.
				if (_properties == null)
				{
					_properties = new Dictionary<string, object>();
				}
				return _properties;
			}
		}
		#endregion

		#region IMessageStream Members

		/// <summary>
		/// Attempts to open communication using the specifed connection string.
		/// </summary>
		/// <returns> True on success; False on failure.</returns>
        public bool Open()
        {
            return _binaryMsgStream.Open();
        }
        /// <summary>
        /// Gets a value indicating whether this instance is open.
        /// </summary>
        /// <value><c>true</c> if this instance is open; otherwise, <c>false</c>.</value>
        public bool IsOpen
        {
            // After Dispose the interface reports closed and disposed, since _binaryMsgStream is
            // then null.
            get { return _binaryMsgStream != null && _binaryMsgStream.IsOpen; }
        }
        /// <summary>
        /// Gets a value indicating whether this instance is disposed.
        /// </summary>
        /// <value><c>true</c> if this instance is disposed; otherwise, <c>false</c>.</value>
        public bool IsDisposed
        {
            get { return _binaryMsgStream == null || _binaryMsgStream.IsDisposed; }
        }
        /// <summary>
        /// Gets the connection string.
        /// </summary>
        /// <value>The connection string.</value>
        public string ConnectionString
        {
            get { return _binaryMsgStream == null ? null : _binaryMsgStream.ConnectionString; }
        }
        /// <summary>
        /// Gets the type of the connection.
        /// </summary>
        /// <value>The type of the connection.</value>
        public ConnectionType ConnectionType
        {
            get { return _binaryMsgStream.ConnectionType; }
        }

	    /// <summary>
        /// Gets the model information.
        /// </summary>
        /// <value>The model information.</value>
        public string ModelInfo { get; internal set; }

        /// <summary>
        /// Gets the discoverer (for discoverable message streams).
        /// </summary>
        public object Discoverer { get; protected set; }

        /// <summary>
        /// Occurs when an object is disposed.
        /// </summary>
        public event EventHandler Disposed;

	    #region IMessageStream Members


		/// <summary>
		/// Gets the auxiliary info for the specified device.
		/// </summary>
		/// <value>The aux info.</value>
        public IDictionary<string, object> AuxInfo
        {
            get { return _auxInfo; }
        }
		#endregion
		#endregion

        #region ISendMessage<InterfaceMessage> Members

        /// <summary>
        /// Sends the specified message.
        /// </summary>
        /// <param name="msg">The message.</param>
        public void Send(InterfaceMessage msg)
        {
            // Messages sent while closed are dropped without error.
            if (IsOpen)
            {
                _msgProcessor.Send(msg);
            }
        }
        #endregion

        #region IReceiveMessage<InterfaceMessage> Members

        /// <summary>
        /// Occurs when a message has been received.
        /// </summary>
        public event EventHandler<InterfaceMessage> MessageReceived;
        #endregion

		#region IDisposable Members

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
		{
            // Unsubscribes before disposing the stream, so nothing is raised mid-dispose; Disposed
            // fires last.
            Detach();
            if (_binaryMsgStream != null)
            {
                _binaryMsgStream.Dispose();
                _binaryMsgStream = null;
            }

			if (Disposed != null)
				Disposed(this, EventArgs.Empty);
		}
		#endregion

        /// <summary>
        /// With recursive false only the processor is detached; the binary stream keeps its own
        /// subscriptions.
        /// </summary>
        public void Detach(bool recursive = true)
        {
            _msgProcessor.MessageReceived -= msgProcessor_InterfaceMessageReady;
            _msgProcessor.Detach(recursive);

            if (recursive && _binaryMsgStream != null)
            {
                _binaryMsgStream.Detach(true);
            }
        }

        #region Legacy interface message support
        static EVTARA.FIT.Devices.InterfaceMessage ToLegacyMessage(EVTARA.FIT.Communication.ObjectProxies.InterfaceMessage msg)
        {
            // VideoFrame keeps its name for legacy handlers. Other headers need a reverse map
            // entry; null means legacy handlers are skipped.
            if (msg.Header == "VideoFrame")
            {
                return new EVTARA.FIT.Devices.InterfaceMessage("VideoFrame", msg.Payload);
            }
            var legacyKey = SCFMessageTypes.ReverseLegacyNamesMap.Get(msg.Header);
            if (legacyKey != null)
            {
                return new EVTARA.FIT.Devices.InterfaceMessage(legacyKey, msg.Payload);
            }
            return null;
        }

        static EVTARA.FIT.Communication.ObjectProxies.InterfaceMessage FromLegacyMessage(EVTARA.FIT.Devices.InterfaceMessage msg)
        {
            // Only legacy messages typed with MessageType and present in the map convert; anything
            // else yields null.
            if (msg.MessageType is MessageType)
            {
                var newMsgTypeKey = SCFMessageTypes.LegacyNamesMap.Get((MessageType)msg.MessageType);
                if (newMsgTypeKey != null)
                {
                    return new EVTARA.FIT.Communication.ObjectProxies.InterfaceMessage(newMsgTypeKey, msg.Data);
                }
            }
            return null;
        }
        #endregion

        #region IDeviceInterface implementation
        void IDeviceInterface.Connect()
        {
            // The result of Open is discarded; check IsConnected afterwards.
            Open();
        }

        void IDeviceInterface.Disconnect()
        {
            // Disconnected is raised after Dispose, so handlers see an interface that is already
            // disposed.
            Dispose();
            if (_disconnectedHandlers != null)
            {
                _disconnectedHandlers(this, EventArgs.Empty);
            }
        }

        bool IDeviceInterface.IsConnected
        {
            get { return IsOpen; }
        }

        bool IDeviceInterface.IsDisposed
        {
            get { return IsDisposed; }
        }

        object IDeviceInterface.ConnectionPathID
        {
            get { return ConnectionString; }
        }

        string IDeviceInterface.ModelInfo
        {
            get { return ModelInfo; }
        }

        object IDeviceInterface.Discoverer
        {
            // Reports null through this interface regardless of the public Discoverer property.
            get { return null; }
        }

        private EventHandler _disconnectedHandlers;
        event EventHandler IDeviceInterface.Disconnected
        {
            add { _disconnectedHandlers += value; }
            remove { _disconnectedHandlers -= value; }
        }
        #endregion

        #region ISendInterfaceMessage implementation
        /// <summary>
        /// Returns false when closed or when the message has no mapping. True means the message was
        /// handed to the processor, not that the device answered.
        /// </summary>
        bool ISendInterfaceMessage.SendInterfaceMessage(EVTARA.FIT.Devices.InterfaceMessage legacyMsg)
        {
            if (IsOpen == false)
            {
                return false;
            }
            var msg = FromLegacyMessage(legacyMsg);
            if (msg != null)
            {
                Send(msg);
                return true;
            }
            return false;
        }
        #endregion

        #region IInterfaceMessageReceived implementation
        private EventHandler<InterfaceMessageEventArgs> _legacyIntMsgReceivedHandlers;
        event EventHandler<InterfaceMessageEventArgs> IInterfaceMessageReceived.InterfaceMessageReceived
        {
            add { _legacyIntMsgReceivedHandlers += value; }
            remove { _legacyIntMsgReceivedHandlers -= value; }
        }
        #endregion
    }
}
