using System;
using System.Collections.Generic;
using System.Linq;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.Discovery;
using EVTARA.FIT.Communication.Streams;
using EVTARA.FIT.Logging;

namespace EVTARA.FIT.SmartClassFiber
{
	/// <summary>
	/// Provides a discovery service for monitoring the availability
	/// and IP address changes for a device connected over TCP.
	/// </summary>
	public class TCPDeviceStreamDiscovery : DiscoveryBase<TCPDeviceStream, string>, IDiscovery<IMessageStream<byte[]>>, IDisposable
	{
		private ILogger Logger = LoggingService.GetLogger(typeof(TCPDeviceStreamDiscovery));
		private static ILogger UserActionsLogger = LoggingService.GetLogger("UserAction");

		/// <summary>
		/// Copied to each server as it starts, so a change affects only servers started later.
		/// </summary>
		public static bool UseByteArrayPool { get; set; }

		private string _ipAddress;
		private int _port;
		private TCPDeviceStream _tcpServer;
		private bool _isDisposed;
		private object _lock = new object();
		private WifiIPAddressWatcher _ipAddressWatcher;
		private EventHandler<IMessageStream<byte[]>> _arrivedHandlers;
		private EventHandler<IMessageStream<byte[]>> _removedHandlers;

		static TCPDeviceStreamDiscovery()
		{
			UseByteArrayPool = true;
		}

		/// <summary>
		/// Constructor. Listens on the given local address at once; its streams are of the "SCF"
		/// format.
		/// </summary>
		/// <param name="port"></param>
		public TCPDeviceStreamDiscovery(int port, string ipAddress)
			: base(s => s.ConnectionString)
		{
			_port = port;
			StreamFormat = "SCF";
			RestartDelayMS = 1000;
			SendBufferSize = 4096;
			ReceiveBufferSize = 4096;
			// Set last: it starts the first server, which takes the settings above.
			this.IPAddress = ipAddress;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="port"></param>
		/// <param name="ipAddressWatcher"></param>
		public TCPDeviceStreamDiscovery(int port, WifiIPAddressWatcher ipAddressWatcher, EVTARA.FIT.Devices.DeviceFamily deviceFamily, string streamFormat, int sendBufferSize = 4096, int receiveBufferSize = 4096, bool useDedicatedReadThread = false)
			: base(s => s.ConnectionString)
		{
			_port = port;
			_ipAddressWatcher = ipAddressWatcher;
			DeviceFamily = deviceFamily;
			StreamFormat = streamFormat;
			RestartDelayMS = 1000;
			SendBufferSize = sendBufferSize;
			ReceiveBufferSize = receiveBufferSize;
			UseDedicatedReadThread = useDedicatedReadThread;

			// With no watcher, IPAddress stays null and StartServer does nothing.
			if ( _ipAddressWatcher != null )
			{
				// Starts the first server if an address is already known. Refresh may then move it
				// through the handler below.
				this.IPAddress = _ipAddressWatcher.IPAddress;
				_ipAddressWatcher.IPAddressChanged += new EventHandler(ipAddressWatcher_IPAddressChanged);
				_ipAddressWatcher.Refresh();
			}
		}

		private void ipAddressWatcher_IPAddressChanged(object sender, EventArgs e)
		{
			this.IPAddress = _ipAddressWatcher.IPAddress;
		}

		/// <summary>
		/// Gets the IP address that is being used by the 
		/// TCP port server.
		/// </summary>
		public string IPAddress
		{
			get
			{
				return _ipAddress;
			}
			set
			{
				if ( _ipAddress != value )
				{
					_ipAddress = value;
					OnIPAddressChanged();
				}
			}
		}

		/// <summary>
		/// Gets the port number of the TCP port server.
		/// </summary>
		public int Port
		{
			get
			{
				return _port;
			}
		}

		public EVTARA.FIT.Devices.DeviceFamily DeviceFamily { get; set; }

		public string StreamFormat { get; set; }

		public int RestartDelayMS { get; set; }

		public int SendBufferSize { get; set; }

		public int ReceiveBufferSize { get; set; }

		public bool UseDedicatedReadThread { get; set; }

		private void OnIPAddressChanged()
		{
			// Disposing the running server makes tcpServer_Disposed restart it after
			// RestartDelayMS with the new address. With no server running, start now.
			if ( _tcpServer != null )
			{
				_tcpServer.Dispose();
			}
			else
			{
				StartServer();
			}
		}

		/// <summary>
		/// Sets up the TCP port server and listens for a new incoming connection
		/// from the device
		/// </summary>
		private void StartServer()
		{
			// A delayed restart and an address change may both get here; one server starts.
			lock (_lock)
			{
				// A null address, a running server or disposal each skip the start.
				if ( _ipAddress != null && _tcpServer == null && !_isDisposed )
				{
					Logger.Debug("Starting TCP server on port {0}...", _port);

					_tcpServer = new TCPDeviceStream(_ipAddress, _port);
					_tcpServer.UseByteArrayPool = UseByteArrayPool;
					_tcpServer.SendBufferSize = SendBufferSize;
					_tcpServer.ReceiveBufferSize = ReceiveBufferSize;
					_tcpServer.UseDedicatedReadThread = UseDedicatedReadThread;
					_tcpServer.Connected += new EventHandler(tcpServer_Connected);
					_tcpServer.Disposed += new EventHandler(tcpServer_Disposed);

					_tcpServer.DeviceFamily = DeviceFamily;

					if ( StreamFormat != null )
					{
						_tcpServer.StreamFormat = StreamFormat;
					}

					_tcpServer.Start();
				}
			}
		}

		private void tcpServer_Connected(object sender, EventArgs e)
		{
			UserActionsLogger.Info("Device arrived: TCP port {0}, {1}", _port, DeviceFamily);
			// The listening server itself becomes the discovered stream, so one server serves one
			// device.
			AddItem(_tcpServer);
		}

		private void tcpServer_Disposed(object sender, EventArgs e)
		{
			if ( _tcpServer != null )
			{
				_tcpServer.Connected -= tcpServer_Connected;
				_tcpServer.Disposed -= tcpServer_Disposed;
				// No items means the server closed before any device connected, e.g. after an
				// address change.
				if ( Items.Count == 0 )
				{
					Logger.Debug("Disposed TCP server on port {0}", _port);
				}
				else
				{
					UserActionsLogger.Info("Device removed: TCP port {0}, {1}", _port, DeviceFamily);
				}
				RemoveItem(_tcpServer);
				_tcpServer = null;
			}

			// Checked here and again inside StartServer, since Dispose may run during the restart
			// delay.
			if ( _isDisposed )
				return;

			if ( RestartDelayMS > 0 )
			{
				// The delay runs on a pool thread so the thread disposing the server is not held.
				System.Threading.ThreadPool.QueueUserWorkItem((o) =>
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

		/// <summary>
		/// Releases all resources used by the TCPDeviceStreamDiscovery class
		/// </summary>
		public void Dispose()
		{
			// Set before disposing the server so its Disposed handler does not restart it.
			_isDisposed = true;
			if ( _tcpServer != null )
			{
				_tcpServer.Dispose();
			}
			if ( _ipAddressWatcher != null )
			{
				// A new delegate with the same target and method removes the earlier subscription.
				_ipAddressWatcher.IPAddressChanged -= new EventHandler(ipAddressWatcher_IPAddressChanged);
				_ipAddressWatcher = null;
			}
		}

		protected override void OnItemArrived(TCPDeviceStream item)
		{
			base.OnItemArrived(item);

			// Interface subscribers are raised after the base handling, with the stream as the
			// argument.
			if ( _arrivedHandlers != null )
				_arrivedHandlers(this, item);

			// Since we're interested in an incoming TCP connection from a device, we'll
			// pause the auto refresh behavior of the IP address watcher object so that
			// as we reconfigure the wifi network we won't experience unecessary events
			// associated with IP address changes
			if ( _ipAddressWatcher != null )
				_ipAddressWatcher.PauseAutoRefresh();
		}

		protected override void OnItemRemoved(TCPDeviceStream item)
		{
			base.OnItemRemoved(item);

			if ( _removedHandlers != null )
				_removedHandlers(this, item);

			// Resumes polling only if AutoRefresh is on; the watcher keeps the two flags apart.
			if ( _ipAddressWatcher != null )
				_ipAddressWatcher.ResumeAutoRefresh();
		}

		IEnumerable<IMessageStream<byte[]>> IDiscovery<IMessageStream<byte[]>>.GetAvailableItems()
		{
			return base.GetAvailableItems();
		}

		event EventHandler<IMessageStream<byte[]>> IDiscovery<IMessageStream<byte[]>>.ItemArrived
		{
			add
			{
				_arrivedHandlers += value;
			}
			remove
			{
				_arrivedHandlers -= value;
			}
		}

		event EventHandler<IMessageStream<byte[]>> IDiscovery<IMessageStream<byte[]>>.ItemRemoved
		{
			add
			{
				_removedHandlers += value;
			}
			remove
			{
				_removedHandlers -= value;
			}
		}
	}
}
