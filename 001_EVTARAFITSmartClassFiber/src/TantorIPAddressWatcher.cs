/*
 * Keeps a TantorTCPStreamDiscovery's IPAddress set to the IPv4 address of an up wireless interface
 * that passes a match predicate. Refresh recomputes the address on every network address change.
 * When AutoRefresh is on and no streams are available, a 2-second timer also calls Refresh. Stream
 * arrivals and removals turn that timer on or off.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using EVTARA.FIT.Communication;
using EVTARA.FIT.DotNetCommons.Threading;

namespace EVTARA.FIT.SmartClassFiber
{
	[Obsolete(@"Use WifiIPAddressWatcher instead.")]
	public class TantorIPAddressWatcher : IDisposable
	{
		private TantorTCPStreamDiscovery _streamDisco;
		private bool _filterIPAddress;
		private Func<IPAddress, bool> _ipAddressMatchFunc;
		private object _lock = new object();
		private System.Timers.Timer _pollTimer;
		private bool _autoRefresh;

		/// <summary>
		/// The address is set at once; the timer is created disabled and stays off until
		/// AutoRefresh is turned on.
		/// </summary>
		public TantorIPAddressWatcher(TantorTCPStreamDiscovery streamDisco, Func<IPAddress, bool> ipAddressMatchFunc = null)
		{
			_streamDisco = streamDisco;
			_ipAddressMatchFunc = ipAddressMatchFunc ?? DefaultIPAddressMatch;

			_streamDisco.IPAddress = GetTantorWifiIPAddress();

			NetworkChange.NetworkAddressChanged += networkChange_NetworkAddressChanged;

			_pollTimer = new System.Timers.Timer();
			_pollTimer.Interval = 2000;
			_pollTimer.Elapsed += pollTimer_Elapsed;

			_streamDisco.ItemArrived += streamDisco_ItemArrivedRemoved;
			_streamDisco.ItemRemoved += streamDisco_ItemArrivedRemoved;
		}

		/// <summary>
		/// Arrival and removal both re-check, since either can change whether any stream is
		/// available.
		/// </summary>
		void streamDisco_ItemArrivedRemoved(object sender, IMessageStream<byte[]> e)
		{
			UpdatePollTimerEnabled();
		}

		/// <summary>
		/// Timer events and network events arrive on other threads, so they re-enter here and in
		/// Refresh concurrently.
		/// </summary>
		private void UpdatePollTimerEnabled()
		{
			// No point in polling if we aren't monitoring for TCP streams
			if (_autoRefresh)
			{
				// No point in polling if there are streams available, since our IP address must be valid
				if (_streamDisco.GetAvailableItems().Any())
				{
					_pollTimer.Enabled = false;
				}
				else
				{
					_pollTimer.Enabled = true;
				}
			}
			else
			{
				_pollTimer.Enabled = false;
			}
		}

		void pollTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			Refresh();
		}

		void networkChange_NetworkAddressChanged(object sender, EventArgs e)
		{
			Refresh();
		}

		public bool AutoRefresh
		{
			get { return _autoRefresh; }
			set
			{
				if (_autoRefresh != value)
				{
					_autoRefresh = value;

					UpdatePollTimerEnabled();
				}
			}
		}

		public void Refresh()
		{
			lock (_lock)
			{
				// The discovery's setter ignores an unchanged value, so repeated refreshes do not
				// restart its server.
				if (_streamDisco != null)
					_streamDisco.IPAddress = GetTantorWifiIPAddress();
			}
		}

		private static bool DefaultIPAddressMatch(IPAddress ip)
		{
			var ipStr = ip.ToString();

			if (ipStr.StartsWith("192.168.0.1") && ipStr.Length >= 13)
				return true;

			return false;
		}

		private string GetTantorWifiIPAddress()
		{
			foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
			{
				// First check if the interface is a wireless one
				if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
					&& networkInterface.OperationalStatus == OperationalStatus.Up)
				{
					// The first IPv4 address that matches, in enumeration order, wins; null is
					// returned when none does.
					foreach (var address in networkInterface.GetIPProperties().UnicastAddresses)
					{
						if (address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
							_ipAddressMatchFunc(address.Address))
						{
							return address.Address.ToString();
						}
					}
				}
			}

			return null;
		}

		public void Dispose()
		{
			NetworkChange.NetworkAddressChanged -= networkChange_NetworkAddressChanged;

			// Cleared under the lock, so a Refresh under way does not find it gone after its check.
			lock (_lock)
			{
				if (_streamDisco != null)
				{
					_streamDisco.ItemArrived -= streamDisco_ItemArrivedRemoved;
					_streamDisco.ItemRemoved -= streamDisco_ItemArrivedRemoved;
					_streamDisco = null;
				}
			}

			// The timer is stopped after the discovery is detached, so a last Elapsed call finds
			// the discovery null and does nothing.
			if (_pollTimer != null)
			{
				_pollTimer.Stop();
				_pollTimer.Elapsed -= pollTimer_Elapsed;
				_pollTimer.Dispose();
				_pollTimer = null;
			}
		}
	}
}
