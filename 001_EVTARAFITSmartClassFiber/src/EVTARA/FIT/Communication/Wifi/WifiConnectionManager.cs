using System;
using EVTARA.FIT.Logging;
using OSStubs;

namespace EVTARA.FIT.Communication.Wifi
{
    /// <summary>
    /// The connection of the wireless interface: which network it has joined, joining one, and
    /// notice of joining and leaving. Connected and Disconnected come on the thread of whatever
    /// caused them (a Connect call, a network leaving range).
    /// </summary>
    public class WifiConnectionManager
    {
        private static readonly ILogger Logger = LoggingService.GetLogger(typeof(WifiConnectionManager));

        public WifiConnectionManager()
        {
            WlanService.Connected += wlan_Connected;
            WlanService.Disconnected += wlan_Disconnected;
        }

        /// <summary>
        /// Raised when the interface has joined a network; CurrentConnection then names it.
        /// </summary>
        public event EventHandler Connected;

        /// <summary>
        /// Raised when the interface has left a network.
        /// </summary>
        public event EventHandler Disconnected;

        /// <summary>
        /// The SSID of the network joined, or null.
        /// </summary>
        public string CurrentConnection
        {
            get { return WlanService.CurrentConnection; }
        }

        /// <summary>
        /// Joins the network, leaving the one joined before; Connected tells of success. A network
        /// not in range, or a wrong password, is logged and changes nothing.
        /// </summary>
        /// <param name="password">The network key, or null for an open network.</param>
        public void Connect(string ssid, string password)
        {
            if (!WlanService.Connect(ssid, password))
                Logger.Warn("Connecting to SSID \"{0}\" failed", ssid);
        }

        void wlan_Connected(object sender, string ssid)
        {
            Logger.Debug("Connected to SSID \"{0}\"", ssid);
            var connected = Connected;
            if (connected != null)
                connected(this, EventArgs.Empty);
        }

        void wlan_Disconnected(object sender, string ssid)
        {
            Logger.Debug("Disconnected from SSID \"{0}\"", ssid);
            var disconnected = Disconnected;
            if (disconnected != null)
                disconnected(this, EventArgs.Empty);
        }
    }
}
