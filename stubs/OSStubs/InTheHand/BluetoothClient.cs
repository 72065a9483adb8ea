// Stand-in for 32feet.NET's InTheHand.Net.Sockets.BluetoothClient (the library is not served here).
// Only the members this project calls. An RFCOMM connection is a TCP connection to the 127.0.0.1 port
// that the simulated device registered in SimulatedBluetoothDevices.
using System;
using System.Net;
using System.Net.Sockets;
using OSStubs;

namespace InTheHand.Net.Sockets
{
    /// <summary>
    /// Client side of an RFCOMM connection.
    /// </summary>
    public class BluetoothClient
    {
        private readonly TcpClient _tcpClient = new TcpClient(AddressFamily.InterNetwork);

        /// <summary>
        /// Connects to the device's service. The service id is not looked at: every simulated device
        /// offers one serial-port service. Throws SocketException when no device of that address is
        /// in range or it does not accept.
        /// </summary>
        public void Connect(BluetoothAddress address, Guid service)
        {
            int port;
            if (!SimulatedBluetoothDevices.TryGetPort(address, out port))
                throw new SocketException((int)SocketError.HostUnreachable);
            _tcpClient.NoDelay = true;
            _tcpClient.Connect(IPAddress.Loopback, port);
        }

        public NetworkStream GetStream()
        {
            return _tcpClient.GetStream();
        }

        public void Close()
        {
            _tcpClient.Close();
        }
    }
}
