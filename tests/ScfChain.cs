using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using EVTARA.FIT.Communication.Discovery;
using EVTARA.FIT.SmartClassFiber;

namespace Tests
{
    /// <summary>
    /// The chain a caller builds for SCF devices: the USB serial ports of the SCF families and a
    /// TCP port of this machine, each link identified, the links merged into one list and one
    /// composite per serial number.
    /// </summary>
    sealed class ScfChain : IDisposable
    {
        public readonly int Port = FreePort();
        public COMPortStreamDiscovery Usb;
        public TCPDeviceStreamDiscovery Tcp;
        public DiscoveryHelper<SCFBinaryMsgStream, string> Links = new DiscoveryHelper<SCFBinaryMsgStream, string>(s => s.ConnectionString);
        public SCFCompositeStreamDiscovery Devices;

        public ScfChain()
        {
            Usb = new COMPortStreamDiscovery(HardwareIDs.Sturgeon.Concat(HardwareIDs.Tantor));
            Tcp = new TCPDeviceStreamDiscovery(Port, "127.0.0.1");
            foreach (var links in new[] { new SCFBinaryMsgStreamDiscovery(Usb), new SCFBinaryMsgStreamDiscovery(Tcp) })
            {
                links.ItemArrived += (s, e) => Links.AddItem(e);
                links.ItemRemoved += (s, e) => Links.RemoveItem(e);
            }
            Devices = new SCFCompositeStreamDiscovery(Links);
        }

        /// <summary>
        /// A TCP port of this machine that nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Tcp.Dispose();
            Usb.Dispose();
        }
    }
}
