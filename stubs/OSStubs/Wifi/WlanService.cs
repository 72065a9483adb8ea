// Stand-in for the operating system's Wi-Fi service (on Windows, the Native Wifi API of the wireless
// interface: the networks a scan finds, connecting to one, the current connection and the connect and
// disconnect notices). The access points are simulated: a test or a simulated device puts them in
// range and takes them out again. They are open networks: connecting succeeds when the access point
// is in range and no password is given.
using System;
using System.Collections.Generic;
using System.Linq;

namespace OSStubs
{
    /// <summary>
    /// The wireless interface and the simulated access points in range. Connected and Disconnected
    /// are raised on the thread whose call caused them, after the state has changed.
    /// </summary>
    public static class WlanService
    {
        private static readonly object _Lock = new object();
        private static readonly HashSet<string> _AccessPoints = new HashSet<string>();
        private static string _CurrentConnection;

        /// <summary>
        /// Raised with the SSID when the interface has joined a network.
        /// </summary>
        public static event EventHandler<string> Connected;

        /// <summary>
        /// Raised with the SSID when the interface has left a network.
        /// </summary>
        public static event EventHandler<string> Disconnected;

        #region Simulated access points

        /// <summary>
        /// Puts an open access point in range.
        /// </summary>
        public static void AddAccessPoint(string ssid)
        {
            lock (_Lock)
            {
                _AccessPoints.Add(ssid);
            }
        }

        /// <summary>
        /// Takes the access point out of range; a connection to it drops.
        /// </summary>
        public static void RemoveAccessPoint(string ssid)
        {
            bool dropped;
            lock (_Lock)
            {
                _AccessPoints.Remove(ssid);
                dropped = _CurrentConnection == ssid;
                if (dropped)
                    _CurrentConnection = null;
            }
            if (dropped)
                Raise(Disconnected, ssid);
        }

        #endregion

        #region Wireless interface

        /// <summary>
        /// The SSIDs of the networks in range.
        /// </summary>
        public static string[] GetAvailableNetworks()
        {
            lock (_Lock)
            {
                return _AccessPoints.ToArray();
            }
        }

        /// <summary>
        /// The SSID of the network joined, or null.
        /// </summary>
        public static string CurrentConnection
        {
            get { lock (_Lock) return _CurrentConnection; }
        }

        /// <summary>
        /// Joins the network, leaving the one joined before. Returns false, changing nothing, when
        /// the network is not in range or a password is given for it.
        /// </summary>
        public static bool Connect(string ssid, string password)
        {
            string left;
            lock (_Lock)
            {
                if (ssid == null || password != null || !_AccessPoints.Contains(ssid))
                    return false;
                if (_CurrentConnection == ssid)
                    return true;
                left = _CurrentConnection;
                _CurrentConnection = ssid;
            }
            if (left != null)
                Raise(Disconnected, left);
            Raise(Connected, ssid);
            return true;
        }

        #endregion

        static void Raise(EventHandler<string> handler, string ssid)
        {
            if (handler != null)
                handler(null, ssid);
        }
    }
}
