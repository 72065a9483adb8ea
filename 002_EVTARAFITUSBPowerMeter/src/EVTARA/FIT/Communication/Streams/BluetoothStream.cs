using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using EVTARA.FIT.Logging;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace EVTARA.FIT.Communication.Streams
{
    /// <summary>
    /// A message stream over a Bluetooth serial-port (RFCOMM) link. The device sends fixed-size
    /// frames of readSize bytes; each frame becomes one received message. Derived classes shape the
    /// frames and the sent messages with PreprocessReadBuffer and PreprocessWriteBuffer.
    /// </summary>
    public class BluetoothStream : IMessageStream<byte[]>
    {
        protected static readonly ILogger Logger = LoggingService.GetLogger(typeof(BluetoothStream));

        private readonly BluetoothDeviceInfo _deviceInfo;
        private readonly int _readSize;
        private readonly object _lock = new object();
        private readonly object _writeLock = new object();
        private readonly IDictionary<string, object> _properties = new Dictionary<string, object>();
        private BluetoothClient _client;
        private Stream _stream;
        private volatile bool _isOpen;
        private volatile bool _isDisposed;

        #region Constructors

        /// <summary>
        /// Makes a stream to the device; nothing is connected until Open.
        /// </summary>
        /// <param name="deviceInfo">The device to connect to.</param>
        /// <param name="readSize">The size in bytes of each frame the device sends.</param>
        public BluetoothStream(BluetoothDeviceInfo deviceInfo, int readSize)
        {
            _deviceInfo = deviceInfo;
            _readSize = readSize;
        }

        #endregion

        #region IMessageStream<byte[]> Members

        /// <summary>
        /// The device's Bluetooth address.
        /// </summary>
        public string ConnectionString
        {
            get { return _deviceInfo.DeviceAddress.ToString(); }
        }

        public ConnectionType ConnectionType
        {
            get { return ConnectionType.Bluetooth; }
        }

        public IDictionary<string, object> Properties
        {
            get { return _properties; }
        }

        public bool IsOpen
        {
            get { return _isOpen; }
        }

        public bool IsDisposed
        {
            get { return _isDisposed; }
        }

        public event EventHandler45<byte[]> MessageReceived;

        /// <summary>
        /// Raised after a message was written, with the message as given to Send.
        /// </summary>
        public event EventHandler45<byte[]> MessageSent;

        public event EventHandler Disposed;

        /// <summary>
        /// Connects to the device's serial-port service and starts reading frames. Returns true when
        /// the link is open (also when it already was), false when the connection failed or the
        /// stream is disposed. OnOpened is called once the link is up.
        /// </summary>
        public bool Open()
        {
            lock (_lock)
            {
                if (_isDisposed) return false;
                if (_isOpen) return true;

                var client = new BluetoothClient();
                try
                {
                    client.Connect(_deviceInfo.DeviceAddress, BluetoothService.SerialPort);
                    _stream = client.GetStream();
                }
                catch (Exception ex)
                {
                    Logger.Warn("Failed to connect to " + ConnectionString, ex);
                    client.Close();
                    return false;
                }
                _client = client;
                _isOpen = true;

                var readThread = new Thread(ReadLoop);
                readThread.IsBackground = true;
                readThread.Name = "BluetoothStream " + ConnectionString;
                readThread.Start(_stream);
            }
            Logger.Debug("Opened {0}", ConnectionString);
            OnOpened();
            return true;
        }

        /// <summary>
        /// Writes PreprocessWriteBuffer(msg) to the link, then raises MessageSent. A message sent
        /// while the link is not open is dropped; a failed write disposes the stream. An exception
        /// from PreprocessWriteBuffer goes to the caller.
        /// </summary>
        public void Send(byte[] msg)
        {
            var stream = _stream;
            if (!_isOpen || stream == null)
            {
                Logger.Warn("{0} is not open; message dropped", ConnectionString);
                return;
            }
            var buffer = PreprocessWriteBuffer(msg);
            try
            {
                lock (_writeLock)
                {
                    stream.Write(buffer, 0, buffer.Length);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Write to {0} failed: {1}", ConnectionString, ex.Message);
                Dispose();
                return;
            }

            var handler = MessageSent;
            if (handler != null) handler(this, msg);
        }

        #endregion

        #region Overridables

        /// <summary>
        /// Turns a frame read from the link into the message raised. The default returns a copy of
        /// the first bytesRead bytes. The buffer is reused for the next frame.
        /// </summary>
        protected virtual byte[] PreprocessReadBuffer(byte[] buffer, int bytesRead)
        {
            var message = new byte[bytesRead];
            Array.Copy(buffer, message, bytesRead);
            return message;
        }

        /// <summary>
        /// Turns a message given to Send into the bytes written. The default writes it unchanged.
        /// </summary>
        protected virtual byte[] PreprocessWriteBuffer(byte[] buffer)
        {
            return buffer;
        }

        /// <summary>
        /// Called once Open has connected the link.
        /// </summary>
        protected virtual void OnOpened()
        {
        }

        /// <summary>
        /// Called on the read thread with each message, before MessageReceived is raised.
        /// </summary>
        protected virtual void OnDataRead(byte[] data)
        {
        }

        #endregion

        #region Read loop

        /// <summary>
        /// Reads whole frames until the link fails or closes, then disposes the stream. An
        /// exception from a handler is logged and reading goes on.
        /// </summary>
        private void ReadLoop(object state)
        {
            var stream = (Stream)state;
            var frame = new byte[_readSize];
            while (true)
            {
                try
                {
                    int count = 0;
                    while (count < frame.Length)
                    {
                        int read = stream.Read(frame, count, frame.Length - count);
                        if (read <= 0) throw new EndOfStreamException("The link was closed");
                        count += read;
                    }
                }
                catch (Exception ex)
                {
                    if (!_isDisposed)
                    {
                        Logger.Debug("Read from {0} failed: {1}", ConnectionString, ex.Message);
                        Dispose();
                    }
                    return;
                }

                try
                {
                    var message = PreprocessReadBuffer(frame, frame.Length);
                    OnDataRead(message);
                    var handler = MessageReceived;
                    if (handler != null) handler(this, message);
                }
                catch (Exception ex)
                {
                    Logger.Warn("Handling a message from " + ConnectionString + " failed", ex);
                }
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Closes the link and raises Disposed (once).
        /// </summary>
        public void Dispose()
        {
            BluetoothClient client;
            lock (_lock)
            {
                if (_isDisposed) return;
                _isDisposed = true;
                _isOpen = false;
                client = _client;
                _client = null;
                _stream = null;
            }
            if (client != null)
            {
                try
                {
                    client.Close();
                }
                catch (Exception ex)
                {
                    Logger.Warn("Closing " + ConnectionString + " failed", ex);
                }
            }
            Logger.Debug("Disposed {0}", ConnectionString);

            var handler = Disposed;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        #endregion
    }
}
