namespace EVTARA.FIT.Communication.Wifi
{
    /// <summary>
    /// A Wi-Fi network in range.
    /// </summary>
    public class WifiAccessPoint
    {
        public WifiAccessPoint(string ssid)
        {
            SSID = ssid;
        }

        /// <summary>
        /// The network's name.
        /// </summary>
        public string SSID { get; private set; }
    }
}
