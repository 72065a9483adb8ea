using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Sockets;
using System.Timers;
using EVTARA.FIT.Logging;

namespace EVTARA.FIT.SmartClassFiber
{
	/// <summary>
	/// Class for watching a Wifi connection IP address.
	/// </summary>
	public class WifiIPAddressWatcher : IDisposable
	{
		protected ILogger Logger = LoggingService.GetLogger(typeof(WifiIPAddressWatcher));

		protected Func<IPAddress, bool> _ipAddressMatchFunc;

		private string _ipAddress;
		private object _lock = new object();
		private Timer _pollTimer;
		private bool _autoRefresh;
		private bool _autoRefreshPaused;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="ipAddressMatchFunc">Callback function to determine whether a given
		/// IP address is the one we are looking for</param>
		public WifiIPAddressWatcher(Func<IPAddress, bool> ipAddressMatchFunc = null)
		{
			_ipAddressMatchFunc = ipAddressMatchFunc ?? DefaultIPAddressMatch;

			NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(networkChange_NetworkAddressChanged);
			_pollTimer = new Timer();
			// Polls every 2000 ms, but only while AutoRefresh is on and not paused; the timer
			// starts disabled.
			_pollTimer.Interval = 2000;
			_pollTimer.Elapsed += new ElapsedEventHandler(pollTimer_Elapsed);
		}

		/// <summary>
		/// Gets the IP address of the wifi device.
		/// </summary>
		public string IPAddress
		{
			get
			{
				return _ipAddress;
			}
			protected set
			{
				if ( _ipAddress != value )
				{
					Logger.Debug("IP address changed from \"{0}\" to \"{1}\"", _ipAddress, value);
					_ipAddress = value;
					// Raised on whichever thread called Refresh, the timer or a network change,
					// while _lock is held.
					if ( IPAddressChanged != null )
						IPAddressChanged(this, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Event handler fired when the IP address changes.
		/// </summary>
		public event EventHandler IPAddressChanged;

		/// <summary>
		/// Gets/Sets the auto refresh mode.
		/// </summary>
		public bool AutoRefresh
		{
			get
			{
				return _autoRefresh;
			}
			set
			{
				if ( _autoRefresh != value )
				{
					_autoRefresh = value;
					UpdatePollTimerEnabled();
				}
			}
		}

		/// <summary>
		/// Resumes auto-refresh mode if paused earlier.
		/// </summary>
		public void ResumeAutoRefresh()
		{
			// Pausing does not clear AutoRefresh, so resuming restores polling only if it was on.
			_autoRefreshPaused = false;
			UpdatePollTimerEnabled();
		}

		/// <summary>
		/// Pauses auto-refresh mode if currently turned on.
		/// </summary>
		public void PauseAutoRefresh()
		{
			_autoRefreshPaused = true;
			UpdatePollTimerEnabled();
		}

		/// <summary>
		/// Refreshes the current IP address.
		/// </summary>
		public void Refresh()
		{
			// Serializes timer ticks and network-change notifications so address updates and
			// events stay in order.
			lock ( _lock )
			{
				IPAddress = GetWifiIPAddress();
			}
		}

		private void UpdatePollTimerEnabled()
		{
			if ( _autoRefresh && !_autoRefreshPaused)
			{
				_pollTimer.Enabled = true;
			}
			else
			{
				_pollTimer.Enabled = false;
			}
		}

		void pollTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			Refresh();
		}

		void networkChange_NetworkAddressChanged(object sender, EventArgs e)
		{
			Refresh();
		}

		/// <summary>
		/// Default callback for determining whether an IP address from within
		/// the subset of all available addresses is the one we're looking for.
		/// </summary>
		/// <param name="ip"></param>
		/// <returns></returns>
		protected static bool DefaultIPAddressMatch(IPAddress ip)
		{
			string ipStr = ip.ToString();

			// Accepts addresses of the form 192.168.0.1xx
			if ( ipStr.StartsWith("192.168.0.1") && ipStr.Length >= 13 )
				return true;

			return false;
		}

		/// <summary>
		/// Retrieves information from the available network interfaces, and attempts
		/// to find one that represents a Wifi interface that is fully functioning.
		/// NOTE: This could be sensitive to network configurations, and may need
		/// to be extended to accomodate various other ways to determine if the
		/// network interface that is found is the one we're interested in.
		/// </summary>
		/// <returns>IP address string of the Wifi connection if found.  Null if 
		/// not found.</returns>
		protected virtual string GetWifiIPAddress()
		{
			// Returns the first IPv4 address on an up wireless interface that the match function
			// accepts, or null when there is none.
			foreach ( NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces() )
			{
				if ( n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 &&
						n.OperationalStatus == OperationalStatus.Up )
				{
					foreach ( UnicastIPAddressInformation a in n.GetIPProperties().UnicastAddresses )
					{
						if ( a.Address.AddressFamily == AddressFamily.InterNetwork &&
							_ipAddressMatchFunc(a.Address) )
						{
							return a.Address.ToString();
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Overridable method to provide the ability to clean up event handlers.
		/// </summary>
		public virtual void Dispose()
		{
			// A new delegate with the same target and method removes the constructor's
			// subscription.
			NetworkChange.NetworkAddressChanged -= new NetworkAddressChangedEventHandler(networkChange_NetworkAddressChanged);
			if ( _pollTimer != null )
			{
				_pollTimer.Stop();
				_pollTimer.Elapsed -= new ElapsedEventHandler(pollTimer_Elapsed);
				_pollTimer.Dispose();
				_pollTimer = null;
			}
		}
	}
}
