/*
 * Runs a single TCP server stream on IPAddress and Port, which defaults to 5002. The server is
 * reported as a discovered item when a client connects, and removed when the server is disposed.
 * Changing the address disposes the current server, and its Disposed handler starts a new one,
 * after RestartDelayMS if that is set. Setting the address to null leaves no server running.
 */
using System;
using System.Linq;
using System.Net;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.Discovery;
using EVTARA.FIT.Communication.Streams;
using EVTARA.FIT.Logging;

namespace EVTARA.FIT.SmartClassFiber
{
	[Obsolete(@"Use TCPDeviceStreamDiscovery instead.")]
	public class TantorTCPStreamDiscovery : DiscoveryBase<IMessageStream<byte[]>, string>, IDisposable
	{
		private string _ipAddress;
		private int _port;
		private TCPServerStream _tcpServer;
		/// <summary>
		/// Read at each server start, so a change affects only servers started afterwards.
		/// </summary>
		public static bool UseByteArrayPool { get; set; }
		private bool _isDisposed;
		private object _lock = new object();
		private ILogger Logger = LoggingService.GetLogger(typeof(TantorTCPStreamDiscovery));
		
		public TantorTCPStreamDiscovery() : base(s => s.ConnectionString)
		{
			// Default port
			_port = 5002;
		}

		static TantorTCPStreamDiscovery()
		{
			UseByteArrayPool = true;
		}

		public string IPAddress
		{
			get { return _ipAddress; }
			set
			{
				if (_ipAddress != value)
				{
					Logger.Debug(@"IP address changed from ""{0}"" to ""{1}""", _ipAddress, value);

					_ipAddress = value;
					OnIPAddressChanged();
				}
			}
		}

		public int Port
		{
			get { return _port; }
			// Like the address, the port is read only when a server starts.
			set { _port = value; }
		}

		public int RestartDelayMS { get; set; }

		private void OnIPAddressChanged()
		{
			// An existing server is only disposed here; tcpServer_Disposed then starts the
			// replacement on the new address.
			if (_tcpServer != null)
				_tcpServer.Dispose();
			else
				StartServer();
		}

		private void StartServer()
		{
			// Does nothing without an address, with a server already present, or after disposal.
			// A delayed restart and an address change may both get here; one server starts.
			lock (_lock)
			{
				if (_ipAddress != null && _tcpServer == null && !_isDisposed)
				{
					Logger.Debug(@"Starting server...");

					_tcpServer = new TCPServerStream(_ipAddress, _port);
					_tcpServer.UseByteArrayPool = UseByteArrayPool;
					// Tantor devices speak SCF; SCFBinaryMsgStreamDiscovery takes only streams so tagged.
					_tcpServer.Properties["StreamFormat"] = "SCF";
					_tcpServer.Connected += tcpServer_Connected;
					_tcpServer.Disposed += tcpServer_Disposed;
					_tcpServer.Start();
				}
			}
		}

		void tcpServer_Connected(object sender, EventArgs e)
		{
			// Each Connected event re-adds the same server, which is keyed by its
			// ConnectionString.
			AddItem(_tcpServer);
		}

		void tcpServer_Disposed(object sender, EventArgs e)
		{
			if (_tcpServer != null)
			{
				_tcpServer.Connected -= tcpServer_Connected;
				_tcpServer.Disposed -= tcpServer_Disposed;

				RemoveItem(_tcpServer);
				_tcpServer = null;
			}

			// After Dispose, the cleanup above still runs but no replacement is started.
			if (_isDisposed)
				return;

			if (RestartDelayMS > 0)
			{
				// The wait runs on a pool thread so the thread raising Disposed is not blocked.
				System.Threading.ThreadPool.QueueUserWorkItem(ctx =>
				{
					System.Threading.Thread.Sleep(RestartDelayMS);
					StartServer();
				});
			}
			else
			{
				StartServer();
			}
		}

		public void Dispose()
		{
			// Set before disposing the server, so the Disposed handler sees it and does not
			// restart.
			_isDisposed = true;
			if (_tcpServer != null)
				_tcpServer.Dispose();
		}
	}
}
