using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using EVTARA.FIT.Logging;

namespace EVTARA.FIT.Communication.Streams
{
    /// <summary>
    /// A message stream over a serial port. Each chunk of bytes a read returns is one received
    /// message; each message sent is written as it is.
    /// </summary>
    public class COMPortStream : IMessageStream<byte[]>
    {
        private static readonly ILogger Logger = LoggingService.GetLogger(typeof(COMPortStream));

        /// <summary>
        /// How long a read waits for data before the read loop looks again whether the stream was
        /// disposed (ms).
        /// </summary>
        private const int ReadTimeoutMs = 100;
        private const int ReadBufferSize = 4096;

        private readonly string _portName;
        private readonly object _lock = new object();
        private readonly object _writeLock = new object();
        private readonly IDictionary<string, object> _properties = new Dictionary<string, object>();
        private SerialPort _port;
        private Thread _readThread;
        private volatile bool _isOpen;
        private volatile bool _isDisposed;

        #region Constructors

        /// <summary>
        /// Makes a stream on the port; the port is opened by Open.
        /// </summary>
        public COMPortStream(string portName)
        {
            _portName = portName;
            ConnectionType = ConnectionType.USB;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Kept for callers that set it. Every received message is a new array that no later read
        /// reuses, so a handler may keep it whatever the value.
        /// </summary>
        public bool UseByteArrayPool { get; set; }

        #endregion

        #region IMessageStream<byte[]> Members

        /// <summary>
        /// The port name.
        /// </summary>
        public string ConnectionString
        {
            get { return _portName; }
        }

        /// <summary>
        /// The kind of link, USB unless the creator says otherwise.
        /// </summary>
        public ConnectionType ConnectionType { get; set; }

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
        /// Raised after a message was written.
        /// </summary>
        public event EventHandler45<byte[]> MessageSent;

        public event EventHandler Disposed;

        /// <summary>
        /// Opens the port (default settings: 9600 baud, 8 data bits, no parity, one stop bit) and
        /// starts reading. Returns true when the port is open (also when it already was), false when
        /// it could not be opened or the stream is disposed.
        /// </summary>
        public bool Open()
        {
            lock (_lock)
            {
                if (_isDisposed) return false;
                if (_isOpen) return true;

                var port = new SerialPort(_portName);
                port.ReadTimeout = ReadTimeoutMs;
                try
                {
                    port.Open();
                }
                catch (Exception ex)
                {
                    Logger.Warn("Failed to open " + _portName, ex);
                    port.Dispose();
                    return false;
                }
                _port = port;
                _isOpen = true;

                _readThread = new Thread(ReadLoop);
                _readThread.IsBackground = true;
                _readThread.Name = "COMPortStream " + _portName;
                _readThread.Start(port);
            }
            Logger.Debug("Opened {0}", _portName);
            return true;
        }

        /// <summary>
        /// Writes the message, then raises MessageSent. A message sent while the port is not open is
        /// dropped; a failed write disposes the stream.
        /// </summary>
        public void Send(byte[] msg)
        {
            var port = _port;
            if (!_isOpen || port == null)
            {
                Logger.Warn("{0} is not open; message dropped", _portName);
                return;
            }
            try
            {
                lock (_writeLock)
                {
                    port.Write(msg, 0, msg.Length);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Write to {0} failed: {1}", _portName, ex.Message);
                Dispose();
                return;
            }

            var handler = MessageSent;
            if (handler != null) handler(this, msg);
        }

        #endregion

        #region Read loop

        /// <summary>
        /// Raises each chunk read as a message until the port fails or its other end closes, then
        /// disposes the stream. An exception from a handler is logged and reading goes on.
        /// </summary>
        private void ReadLoop(object state)
        {
            var port = (SerialPort)state;
            var buffer = new byte[ReadBufferSize];
            while (!_isDisposed)
            {
                int read;
                try
                {
                    read = port.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception ex)
                {
                    if (!_isDisposed)
                    {
                        Logger.Debug("Read from {0} failed: {1}", _portName, ex.Message);
                        Dispose();
                    }
                    return;
                }
                if (read <= 0)
                {
                    if (!_isDisposed)
                    {
                        Logger.Debug("{0} was closed at the other end", _portName);
                        Dispose();
                    }
                    return;
                }

                var message = new byte[read];
                Array.Copy(buffer, message, read);
                try
                {
                    var handler = MessageReceived;
                    if (handler != null) handler(this, message);
                }
                catch (Exception ex)
                {
                    Logger.Warn("Handling a message from " + _portName + " failed", ex);
                }
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Stops reading, closes the port and raises Disposed (once). Waits up to a second for the
        /// read loop to stop unless called from it.
        /// </summary>
        public void Dispose()
        {
            SerialPort port;
            Thread readThread;
            lock (_lock)
            {
                if (_isDisposed) return;
                _isDisposed = true;
                _isOpen = false;
                port = _port;
                _port = null;
                readThread = _readThread;
            }
            if (readThread != null && readThread != Thread.CurrentThread)
                readThread.Join(1000);
            if (port != null)
            {
                try
                {
                    port.Close();
                }
                catch (Exception ex)
                {
                    Logger.Warn("Closing " + _portName + " failed", ex);
                }
            }
            Logger.Debug("Disposed {0}", _portName);

            var handler = Disposed;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        #endregion
    }
}
