using System;
using System.Net;
using System.Net.Sockets;
using EVTARA.FIT.Logging;

namespace EVTARA.FIT.Communication.Streams
{
    /// <summary>
    /// A message stream to a device that connects in over TCP. Start listens on the address and
    /// port for one connection; when the device connects, the listening stops, Connected is raised
    /// and the stream is open. When the device closes the connection (or it fails), the stream
    /// disposes itself; a new server is needed for the next connection.
    /// </summary>
    public class TCPServerStream : SystemIOStreamWrapper
    {
        private static readonly ILogger Logger = LoggingService.GetLogger(typeof(TCPServerStream));

        private readonly object _lock = new object();
        private readonly string _ipAddress;
        private readonly int _port;
        private TcpListener _listener;
        private TcpClient _client;

        /// <summary>
        /// Makes a server for the local address and port; nothing listens until Start.
        /// </summary>
        public TCPServerStream(string ipAddress, int port)
            : base(ipAddress + ":" + port)
        {
            _ipAddress = ipAddress;
            _port = port;
            // A device on the local network that connects in by TCP, over Wi-Fi or wired.
            ConnectionType = ConnectionType.WifiOrTCP;
        }

        #region Settings

        /// <summary>
        /// The socket's send buffer size in bytes, set on the connection when above 0.
        /// </summary>
        public int SendBufferSize { get; set; }

        /// <summary>
        /// The socket's receive buffer size in bytes, set on the connection only where it is larger
        /// than the receive buffer the connection already has (a smaller window stalls a fast link).
        /// </summary>
        public int ReceiveBufferSize { get; set; }

        #endregion

        /// <summary>
        /// Raised on a pool thread when the device has connected; the stream reads and can send by
        /// then.
        /// </summary>
        public event EventHandler Connected;

        /// <summary>
        /// Starts listening. When the address cannot be listened on, the stream disposes itself.
        /// Does nothing once started or disposed.
        /// </summary>
        public void Start()
        {
            try
            {
                // Under the lock, so that a Dispose meanwhile finds the listener to stop.
                lock (_lock)
                {
                    if (IsDisposed || _listener != null)
                        return;
                    _listener = new TcpListener(IPAddress.Parse(_ipAddress), _port);
                    // The next server listens on the same port as soon as this one is gone, while
                    // its closed connection may still hold the port.
                    _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    _listener.Start(1);
                    _listener.BeginAcceptTcpClient(AcceptCallback, _listener);
                }
                Logger.Debug("Listening on {0}", ConnectionString);
            }
            catch (Exception ex)
            {
                Logger.Warn("Cannot listen on " + ConnectionString, ex);
                Dispose();
            }
        }

        void AcceptCallback(IAsyncResult ar)
        {
            var listener = (TcpListener)ar.AsyncState;
            TcpClient client;
            try
            {
                client = listener.EndAcceptTcpClient(ar);
            }
            catch (Exception ex)
            {
                // Also the way a wait ends when the listener is stopped by Dispose.
                if (!IsDisposed)
                {
                    Logger.Warn("Accepting a connection on " + ConnectionString + " failed", ex);
                    Dispose();
                }
                return;
            }
            listener.Stop();

            lock (_lock)
            {
                if (IsDisposed)
                {
                    client.Close();
                    return;
                }
                _client = client;
            }
            if (SendBufferSize > 0)
                client.SendBufferSize = SendBufferSize;
            if (ReceiveBufferSize > client.ReceiveBufferSize)
                client.ReceiveBufferSize = ReceiveBufferSize;

            Logger.Debug("{0}: connected from {1}", ConnectionString, client.Client.RemoteEndPoint);
            Attach(client.GetStream());

            var connected = Connected;
            try
            {
                if (connected != null)
                    connected(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // The handlers take the device up (identify it) on this thread; when they fail, as
                // when the device leaves meanwhile, the connection is dropped as a device that left.
                Logger.Warn("Taking up the device on " + ConnectionString + " failed", ex);
                Dispose();
            }
        }

        /// <summary>
        /// Stops listening and closes the connection.
        /// </summary>
        protected override void OnDispose()
        {
            TcpListener listener;
            TcpClient client;
            lock (_lock)
            {
                listener = _listener;
                client = _client;
                _client = null;
            }
            if (listener != null)
                listener.Stop();
            if (client != null)
                client.Close();
        }
    }
}
