using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using EVTARA.FIT.Communication.Wifi;
using EVTARA.FIT.Logging;

namespace EVTARA.FIT.SmartClassFiber
{
	/// <summary>
	/// Tracks instrument Wi-Fi SSIDs in range and joins one from AutoConnectSSIDs when no
	/// instrument connection is current.
	/// </summary>
	public class SCFWAPManager : INotifyPropertyChanged
	{
		private WifiAccessPointDiscovery _wapDisco;
		private WifiConnectionManager _connectionMgr;
		private string _currentConnection;
		private ISet<string> _availableSSIDs;
		private object _lock = new object();

		public event PropertyChangedEventHandler PropertyChanged;

		private void NotifyPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Connect is always given a null password.
		/// </summary>
		private const string DefaultPassword = null;
		private static ILogger UserActionsLogger = LoggingService.GetLogger("UserAction");
		private ILogger Logger = LoggingService.GetLogger(typeof(SCFWAPManager));

		public SCFWAPManager() : this(Enumerable.Empty<string>())
		{
		}

		public SCFWAPManager(IEnumerable<string> autoConnectSSIDs)
		{
			_availableSSIDs = new HashSet<string>();

			AutoConnectSSIDs = new ObservableCollection<string>(autoConnectSSIDs);
			AutoConnectSSIDs.CollectionChanged += autoConnectSSIDs_CollectionChanged;

			// Initialize wireless access point discovery
			_wapDisco = new WifiAccessPointDiscovery();
			_wapDisco.ItemArrived += wapDisco_ItemArrived;
			_wapDisco.ItemRemoved += wifiDisco_ItemRemoved;

			// Initialize wireless connection manager
			_connectionMgr = new WifiConnectionManager();
			_connectionMgr.Connected += connectionMgr_Connected;
			_connectionMgr.Disconnected += connectionMgr_Disconnected;

			// Initialize current connection
			if (SSIDMatches(_connectionMgr.CurrentConnection))
			{
				CurrentConnection = _connectionMgr.CurrentConnection;
			}

			// Initialize current SSID list
			foreach (var item in _wapDisco.GetAvailableItems())
			{
				if (SSIDMatches(item.SSID))
				{
					// Every instrument in range is recorded, as the scans record them
					AddAvailableSSID(item.SSID);
				}
			}

			// If there is no current connection, then we need to search for SSIDs to which we can connect
			if (_currentConnection == null && AutoConnectSSIDs.Count > 0)
				_wapDisco.Start();
		}

		/// <summary>
		/// Setting non-null stops access-point scanning; null restarts it only if there are
		/// auto-connect SSIDs.
		/// </summary>
		public string CurrentConnection
		{
			get { return _currentConnection; }
			private set
			{
				if (_currentConnection != value)
				{
					UserActionsLogger.Info(@"Current SSID connection changed from ""{0}"" to ""{1}""", _currentConnection, value);

					_currentConnection = value;

					NotifyPropertyChanged("CurrentConnection");

					// If we aren't connected to or connecting to any SSID, check if there are any in the AutoConnectSSIDs that
					// we can connect to
					if (_currentConnection != null)
					{
						_wapDisco.Stop();
					}
					else if (AutoConnectSSIDs.Count > 0)
					{
						_wapDisco.Start();
					}
				}
			}
		}

		/// <summary>
		/// Returns a thread-safe copy of the available SSIDs.
		/// </summary>
		public IEnumerable<string> GetAvailableSSIDs()
		{
			IEnumerable<string> availableSSIDs = null;

			lock (_lock)
			{
				availableSSIDs = _availableSSIDs.ToArray();
			}

			return availableSSIDs;
		}

		/// <summary>
		/// This event is raised on a background thread. Raised when an
		/// SSID appears. Is only raised for SSIDs on which we can connect.
		/// </summary>
		public event EventHandler<string> SSIDArrived;

		/// <summary>
		/// This event is raised on a background thread. Raised when an
		/// SSID disappears. Is only raised for SSIDs on which we can connect.
		/// </summary>
		public event EventHandler<string> SSIDRemoved;

		public ObservableCollection<string> AutoConnectSSIDs { get; private set; }

		public void ForceStart()
		{
			_wapDisco.Start();
		}

		public void ForceStop()
		{
			_wapDisco.Stop();
		}

		void wapDisco_ItemArrived(object sender, WifiAccessPoint e)
		{
			if (SSIDMatches(e.SSID))
				AddAvailableSSID(e.SSID);
		}

		void wifiDisco_ItemRemoved(object sender, WifiAccessPoint e)
		{
			if (SSIDMatches(e.SSID))
				RemoveAvailableSSID(e.SSID);
		}

		void connectionMgr_Connected(object sender, EventArgs e)
		{
			if (SSIDMatches(_connectionMgr.CurrentConnection))
			{
				CurrentConnection = _connectionMgr.CurrentConnection;
			}
		}

		void connectionMgr_Disconnected(object sender, EventArgs e)
		{
			// Any disconnect clears the connection, whatever SSID was current.
			CurrentConnection = null;
		}

		/// <summary>
		/// Instrument networks are recognized only by SSID prefix; null never matches.
		/// </summary>
		private static bool SSIDMatches(string ssid)
		{
			return ssid != null
				&& (ssid.StartsWith("FiberChek") 
				|| ssid.StartsWith("FBPP-WiFi")
				|| ssid.StartsWith("Sidewinder"));
		}

		void AddAvailableSSID(string ssid)
		{
			Logger.Trace(@"Adding SSID ""{0}""...", ssid);

			lock (_lock)
			{
				_availableSSIDs.Add(ssid);
			}

			if (SSIDArrived != null)
				SSIDArrived(this, ssid);

			// Let's connect to the SSID if we are not already doing something
			// User prefs take precendence. May want something more elegant here.
			if (_currentConnection == null && AutoConnectSSIDs.Contains(ssid))
			{
				Logger.Debug(@"Connecting to SSID ""{0}""...", ssid);

				_connectionMgr.Connect(ssid, DefaultPassword);
			}
		}

		void RemoveAvailableSSID(string ssid)
		{
			Logger.Trace(@"Removing SSID ""{0}""...", ssid);

			lock (_lock)
			{
				_availableSSIDs.Remove(ssid);
			}

			if (SSIDRemoved != null)
				SSIDRemoved(this, ssid);
		}

		void autoConnectSSIDs_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Only the first string of an add is tried for connection.
			if (e.NewItems != null && _currentConnection == null)
			{
				var ssid = e.NewItems.OfType<string>().FirstOrDefault();

				// Read from the locked copy, as discovery events change the set on another thread.
				if (ssid != null && GetAvailableSSIDs().Contains(ssid))
				{
					Logger.Debug(@"Connecting to SSID ""{0}""...", ssid);

					_connectionMgr.Connect(ssid, DefaultPassword);
				}
			}

			// Activate the WiFiAccessPointDiscovery based on the
			// updated AutoConnectSSIDs collection.
			if (_currentConnection == null && AutoConnectSSIDs.Count > 0)
				_wapDisco.Start();
		}
	}
}
