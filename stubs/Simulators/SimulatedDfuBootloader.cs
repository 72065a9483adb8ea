// Stand-in for the DFU bootloader of the first-generation power meters (USB 03EB:2FF9, or 03EB:2FED
// for the ATxmega of a PowerChek). It arrives on the simulated USB bus (so the WMI stand-in reports
// it) and serves the native DFU library stand-in and the dfu-programmer stand-in over a 127.0.0.1
// socket named by DFU_STANDIN_PORT, one request line each. It keeps a flash image: erase, program
// from an Intel HEX file, and restart, after which the meter comes back with the version held at the
// start of the program.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EVTARA.FIT.USBPowerMeter;
using OSStubs;

namespace Simulators
{
    public class SimulatedDfuBootloader : IDisposable
    {
        readonly TcpListener _listener;
        readonly Action<Version> _restart;
        byte[] _flash = Enumerable.Repeat((byte)0xFF, 0x20000).ToArray();

        public SimulatedDfuBootloader(int productId, Action<Version> restart)
        {
            _restart = restart;
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            Environment.SetEnvironmentVariable("DFU_STANDIN_PORT",
                ((IPEndPoint)_listener.LocalEndpoint).Port.ToString(CultureInfo.InvariantCulture));
            // The dfu-programmer stand-in lies beside these assemblies.
            var toolDirectory = Path.GetDirectoryName(typeof(SimulatedDfuBootloader).Assembly.Location);
            var path = Environment.GetEnvironmentVariable("PATH") ?? "";
            if (!path.Split(Path.PathSeparator).Contains(toolDirectory))
                Environment.SetEnvironmentVariable("PATH", toolDirectory + Path.PathSeparator + path);
            new Thread(Serve) { IsBackground = true, Name = "SimulatedDfuBootloader" }.Start();
            SimulatedUsbBus.Arrive(0x03EB, productId);
        }

        void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                using (client)
                {
                    var stream = client.GetStream();
                    int status = Execute(new StreamReader(stream).ReadLine() ?? "");
                    var reply = System.Text.Encoding.ASCII.GetBytes(status.ToString(CultureInfo.InvariantCulture) + "\n");
                    stream.Write(reply, 0, reply.Length);
                }
            }
        }

        int Execute(string request)
        {
            var parts = request.Split(new[] { ' ' }, 2);
            switch (parts[0])
            {
                case "INIT":
                case "DETACH":
                    return 0;
                case "ERASE":
                    _flash = Enumerable.Repeat((byte)0xFF, _flash.Length).ToArray();
                    return 0;
                case "FLASH":
                    foreach (var record in new IntelHexParser().ParseFile(parts[1]))
                    {
                        if (!record.IsCrcCorrect)
                            return 1;
                        if (record.Type == RecordType.DATA)
                            Array.Copy(record.Data, 0, _flash, record.Address, record.Length);
                    }
                    return 0;
                case "RESTART":
                    Dispose();
                    _restart(new Version(_flash[0], _flash[1], _flash[2]));
                    return 0;
            }
            return 2;
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
