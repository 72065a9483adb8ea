using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EVTARA.FIT.Communication.Discovery;
using EVTARA.FIT.Logging;
using OSStubs;

namespace EVTARA.FIT.Communication.Wifi
{
    /// <summary>
    /// Finds the Wi-Fi networks in range. GetAvailableItems asks the wireless interface at any
    /// time. Between Start and Stop the interface is scanned every ScanIntervalMS, and
    /// ItemArrived and ItemRemoved are raised, on a pool thread, as networks come into range and
    /// leave it. The first scan after each Start reports every network in range as arrived (and
    /// those reported or given by GetAvailableItems before and gone since as removed).
    /// </summary>
    public class WifiAccessPointDiscovery : IDiscovery<WifiAccessPoint>
    {
        private static readonly ILogger Logger = LoggingService.GetLogger(typeof(WifiAccessPointDiscovery));

        /// <summary>
        /// How often the interface is scanned while started (ms).
        /// </summary>
        private const int ScanIntervalMS = 1000;

        private readonly object _lock = new object();
        private readonly Dictionary<string, WifiAccessPoint> _reported = new Dictionary<string, WifiAccessPoint>();
        private Timer _scanTimer;
        private bool _firstScan;

        public event EventHandler<WifiAccessPoint> ItemArrived;
        public event EventHandler<WifiAccessPoint> ItemRemoved;

        /// <summary>
        /// The networks in range now. They count as reported, so a scan reports their leaving.
        /// </summary>
        public IEnumerable<WifiAccessPoint> GetAvailableItems()
        {
            lock (_lock)
            {
                var accessPoints = WlanService.GetAvailableNetworks().Select(ssid => new WifiAccessPoint(ssid)).ToArray();
                foreach (var accessPoint in accessPoints)
                    _reported[accessPoint.SSID] = accessPoint;
                return accessPoints;
            }
        }

        /// <summary>
        /// Starts scanning (the first scan at once); does nothing while started.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_scanTimer != null)
                    return;
                Logger.Debug("Starting Wi-Fi scans");
                _firstScan = true;
                _scanTimer = new Timer(Scan, null, 0, ScanIntervalMS);
            }
        }

        /// <summary>
        /// Stops scanning; does nothing while stopped.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                if (_scanTimer == null)
                    return;
                Logger.Debug("Stopping Wi-Fi scans");
                _scanTimer.Dispose();
                _scanTimer = null;
            }
        }

        /// <summary>
        /// Compares the networks in range with those reported, and reports the difference.
        /// </summary>
        void Scan(object state)
        {
            var arrived = new List<WifiAccessPoint>();
            var removed = new List<WifiAccessPoint>();
            lock (_lock)
            {
                // A tick that was already under way when Stop came does nothing.
                if (_scanTimer == null)
                    return;

                var inRange = WlanService.GetAvailableNetworks();
                foreach (var ssid in _reported.Keys.Where(s => !inRange.Contains(s)).ToArray())
                {
                    removed.Add(_reported[ssid]);
                    _reported.Remove(ssid);
                }
                foreach (var ssid in inRange.Where(s => _firstScan || !_reported.ContainsKey(s)))
                {
                    var accessPoint = new WifiAccessPoint(ssid);
                    _reported[ssid] = accessPoint;
                    arrived.Add(accessPoint);
                }
                _firstScan = false;
            }

            foreach (var accessPoint in removed)
                Raise(ItemRemoved, accessPoint);
            foreach (var accessPoint in arrived)
                Raise(ItemArrived, accessPoint);
        }

        void Raise(EventHandler<WifiAccessPoint> handler, WifiAccessPoint accessPoint)
        {
            if (handler == null)
                return;
            try
            {
                handler(this, accessPoint);
            }
            catch (Exception ex)
            {
                // An exception here would end the process, so it is logged and the next item is
                // raised.
                Logger.Warn("A Wi-Fi discovery handler threw", ex);
            }
        }
    }
}
