using System;
using System.IO;
using System.IO.Ports;
using EVTARA.FIT.Logging;

namespace EVTARA.FIT.Communication.Streams
{
    /// <summary>
    /// A message stream over a serial port. Each chunk of bytes a read returns is one received
    /// message; each message sent is written as it is.
    /// </summary>
    public class COMPortStream : SystemIOStreamWrapper
    {
        private static readonly ILogger Logger = LoggingService.GetLogger(typeof(COMPortStream));

        /// <summary>
        /// How long a read waits for data before the read loop looks again whether the stream was
        /// disposed (ms).
        /// </summary>
        private const int ReadTimeoutMs = 100;

        private readonly object _lock = new object();
        private SerialPort _port;

        /// <summary>
        /// Makes a stream on the port; the port is opened by Open.
        /// </summary>
        public COMPortStream(string portName)
            : base(portName)
        {
            ConnectionType = ConnectionType.USB;
            UseDedicatedReadThread = true;
        }

        /// <summary>
        /// Opens the port (default settings: 9600 baud, 8 data bits, no parity, one stop bit) and
        /// starts reading. Returns true when the port is open (also when it already was), false when
        /// it could not be opened or the stream is disposed.
        /// </summary>
        public override bool Open()
        {
            lock (_lock)
            {
                if (IsDisposed) return false;
                if (IsOpen) return true;

                var port = new SerialPort(ConnectionString);
                port.ReadTimeout = ReadTimeoutMs;
                try
                {
                    port.Open();
                }
                catch (Exception ex)
                {
                    Logger.Warn("Failed to open " + ConnectionString, ex);
                    port.Dispose();
                    return false;
                }
                _port = port;
                Attach(port.BaseStream);
            }
            Logger.Debug("Opened {0}", ConnectionString);
            return IsOpen;
        }

        /// <summary>
        /// One read, tried again after each read timeout until the stream is disposed.
        /// </summary>
        protected override int Read(Stream stream, byte[] buffer)
        {
            while (!IsDisposed)
            {
                try
                {
                    return stream.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                }
            }
            return 0;
        }

        /// <summary>
        /// Closes the port.
        /// </summary>
        protected override void OnDispose()
        {
            SerialPort port;
            lock (_lock)
            {
                port = _port;
                _port = null;
            }
            if (port != null)
                port.Close();
        }
    }
}
