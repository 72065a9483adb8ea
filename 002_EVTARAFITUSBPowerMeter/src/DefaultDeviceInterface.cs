using System;
using System.Collections.Generic;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.Adapters;
using EVTARA.FIT.Devices;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.DotNetCommons.Threading;
using EVTARA.FIT.Logging;

namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// Base of the power meter device interfaces that speak a binary message protocol over a
    /// byte stream. It owns the stream, turns the host's named messages into device messages on
    /// an output thread and the device's messages into named messages on an input thread, and
    /// can move to a new stream when the device comes back (<see cref="Reconnect"/>).
    /// </summary>
    public abstract class DefaultDeviceInterface : IOPMDeviceInterface
    {
        protected static readonly ILogger Logger = LoggingService.GetLogger(typeof(DefaultDeviceInterface));

        private IDeviceIOStream _ioStream;
        private readonly object _connectionPathID;
        private readonly ThreadProcQueue<byte[]> _inputQueue;
        private readonly ThreadProcQueue<byte[]> _outputQueue;
        private bool _isConnected;

        protected DefaultDeviceInterface(MessageStreamAdapter ioStream, object discoverer)
        {
            _ioStream = ioStream;
            // The path stays the same across reconnects, since discoveries key the interface by it.
            _connectionPathID = ioStream.ConnectionPathID;
            Discoverer = discoverer;
            _inputQueue = new ThreadProcQueue<byte[]>(ProcessInput);
            _outputQueue = new ThreadProcQueue<byte[]>(ProcessOutput);
            _inputQueue.Start();
            _outputQueue.Start();
        }

        #region Protocol
        /// <summary>
        /// The device message for a named message, or null when the device has no such message.
        /// </summary>
        protected abstract byte[] EncodeMessage(InterfaceMessage msg);

        /// <summary>
        /// The named messages that a device message stands for (none for an unknown message).
        /// </summary>
        protected abstract IEnumerable<InterfaceMessage> DecodeMessage(byte[] msg);
        #endregion

        #region Processing threads
        void ioStream_DataRead(object sender, DataEventArgs e)
        {
            _inputQueue.Enqueue(e.Bytes);
        }

        void ProcessInput(byte[] bytes)
        {
            try
            {
                foreach (var msg in DecodeMessage(bytes))
                {
                    var handler = InterfaceMessageReceived;
                    if (handler != null)
                        handler(this, new InterfaceMessageEventArgs(msg));
                }
            }
            catch (Exception ex)
            {
                RaiseProcException(InputProcException, ex);
            }
        }

        void ProcessOutput(byte[] bytes)
        {
            try
            {
                var stream = _ioStream;
                if (stream != null)
                    stream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                RaiseProcException(OutputProcException, ex);
            }
        }

        void RaiseProcException(EventHandler<ExceptionEventArgs> handler, Exception ex)
        {
            var args = new ExceptionEventArgs(ex);
            if (handler != null)
                handler(this, args);
            if (!args.Handled)
                Logger.Error("Unhandled exception in message processing", ex);
        }
        #endregion

        #region IOPMDeviceInterface Members
        public bool PerformUnlock
        {
            get { return true; }
        }

        public bool IsORCA
        {
            get { return false; }
        }

        public bool IsOLP87
        {
            get { return false; }
        }

        public string SerialNumber { get; set; }

        public event EventHandler Reconnected;
        public event EventHandler<ExceptionEventArgs> InputProcException;
        public event EventHandler<ExceptionEventArgs> OutputProcException;

        public void Reconnect(IDeviceIOStream ioStream)
        {
            Logger.Debug("Reconnecting {0}", _connectionPathID);
            Detach();
            _ioStream = ioStream;
            Connect();
            if (Reconnected != null)
                Reconnected(this, EventArgs.Empty);
        }
        #endregion

        #region IDeviceInterface Members
        public void Connect()
        {
            var stream = _ioStream as IMessageStream<byte[]>;
            if (stream != null && !stream.IsOpen)
                stream.Open();
            _ioStream.DataRead -= ioStream_DataRead;
            _ioStream.DataRead += ioStream_DataRead;
            _isConnected = true;
        }

        /// <summary>
        /// Stops talking to the stream. The stream itself belongs to its discovery and stays open.
        /// </summary>
        public void Disconnect()
        {
            Detach();
            if (Disconnected != null)
                Disconnected(this, EventArgs.Empty);
        }

        void Detach()
        {
            _isConnected = false;
            if (_ioStream != null)
                _ioStream.DataRead -= ioStream_DataRead;
        }

        public bool IsConnected
        {
            get
            {
                var stream = _ioStream as IMessageStream<byte[]>;
                return _isConnected && (stream == null || (stream.IsOpen && !stream.IsDisposed));
            }
        }

        public bool IsDisposed { get; private set; }

        public object ConnectionPathID
        {
            get { return _connectionPathID; }
        }

        /// <summary>
        /// "HID": the host asks the device for its type to name the model.
        /// </summary>
        public string ModelInfo
        {
            get { return "HID"; }
        }

        public object Discoverer { get; private set; }

        public event EventHandler Disconnected;

        public bool SendInterfaceMessage(InterfaceMessage msg)
        {
            if (!IsConnected)
                return false;
            var bytes = EncodeMessage(msg);
            if (bytes == null)
            {
                Logger.Debug("No device message for {0}", msg.MessageType);
                return false;
            }
            _outputQueue.Enqueue(bytes);
            return true;
        }

        public event EventHandler<InterfaceMessageEventArgs> InterfaceMessageReceived;

        public void Dispose()
        {
            if (IsDisposed) return;
            Detach();
            _inputQueue.Stop();
            _outputQueue.Stop();
            IsDisposed = true;
        }
        #endregion
    }
}
