// Stand-in for an SCF device (an inspection microscope or handset that speaks the SCF protocol): a
// simulated device that plays the device role through SCFByteStreamServer. It connects in over TCP
// to 127.0.0.1, where TCPDeviceStreamDiscovery listens, sits on the far end of a pseudo-terminal
// serial port listed in the USB serial-port list stand-in, and puts its Wi-Fi access point in range
// of the Wi-Fi stand-in. It keeps its own state and answers each command it is sent from that state.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EVTARA.FIT.Communication.Streams;
using EVTARA.FIT.Devices;
using EVTARA.FIT.Logging;
using EVTARA.FIT.SmartClassFiber;
using OSStubs;

namespace Simulators
{
    /// <summary>
    /// A simulated SCF device. It answers the identity probe (TIM, MOD, SNO, VER) from the model,
    /// serial number and firmware version it was made with, echoes ECH (the heartbeat and the
    /// fences of multipart commands), refuses the unlock while locked, and keeps a plain settings
    /// store: "CMD value" sets and answers "CMD = value", "CMD" answers "CMD = value" once set and
    /// "??CMD??" before. Each link (serial port, TCP connection) has its own framing server and
    /// reader thread; a command is answered on the link it came in on.
    /// </summary>
    public partial class SimulatedScfDevice : IDisposable
    {
        #region Device link

        /// <summary>
        /// The device's end of one link, as the framing server sees it: what the server sends is
        /// written to the wire, and what a read of the wire returns comes in.
        /// </summary>
        sealed class DeviceLink : StreamController<byte[]>
        {
            readonly Action<byte[]> _write;

            public DeviceLink(Action<byte[]> write)
            {
                _write = write;
            }

            protected override void HandleSentMessage(byte[] msg)
            {
                try
                {
                    _write(msg);
                }
                catch (Exception ex)
                {
                    Logger.Debug("A reply was lost with its link: {0}", ex.Message);
                }
            }

            public void Receive(byte[] bytes)
            {
                RaiseMessageReceived(bytes);
            }
        }

        #endregion

        static readonly ILogger Logger = LoggingService.GetLogger(typeof(SimulatedScfDevice));
        static readonly char[] Space = { ' ' };

        readonly object _lock = new object();
        readonly Dictionary<string, string> _settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Func<string, string>> _commands = new Dictionary<string, Func<string, string>>(StringComparer.OrdinalIgnoreCase);
        readonly Stopwatch _poweredOn = Stopwatch.StartNew();
        readonly Random _random = new Random();
        PseudoTerminal _terminal;
        TcpClient _tcpClient;
        string _ssid;
        SCFByteStreamServer _link;

        /// <param name="hardwareID">The USB id its serial port enumerates with (one of
        /// HardwareIDs).</param>
        public SimulatedScfDevice(string model, string serialNumber, string firmwareVersion, HardwareID hardwareID)
        {
            Model = model;
            SerialNumber = serialNumber;
            FirmwareVersion = firmwareVersion;
            HardwareID = hardwareID;
            IsResponding = true;
            _isHandsetBoard = SCFUtils.GetDeviceType(model).GetDeviceFamily() != DeviceFamily.Dolphin;
            AddMicroscopeCommands();
            AddImagingCommands();
            AddInspectionCommands();
            AddHandsetCommands();
            AddPowerMeterCommands();
            AddFirmwareCommands();
        }

        // Each group of commands is kept in a file of its own and adds its answers to _commands.
        partial void AddMicroscopeCommands();
        partial void AddImagingCommands();
        partial void AddInspectionCommands();
        partial void AddHandsetCommands();
        partial void AddPowerMeterCommands();
        partial void AddFirmwareCommands();

        // What a link reads while a command has set it to take raw bytes (an upload's payload).
        partial void ReceivePayload(SCFByteStreamServer server, byte[] bytes);

        #region State

        public string Model { get; private set; }

        public string SerialNumber { get; private set; }

        public string FirmwareVersion { get; private set; }

        public HardwareID HardwareID { get; private set; }

        /// <summary>
        /// The device starts locked and refuses every unlock answer; only a test sets this.
        /// </summary>
        public bool IsUnlocked { get; set; }

        /// <summary>
        /// While false the device takes commands and answers none, as a device that hangs.
        /// </summary>
        public bool IsResponding { get; set; }

        #endregion

        #region Links

        /// <summary>
        /// The name of its serial port while plugged in over USB, else null.
        /// </summary>
        public string SerialPortName
        {
            get
            {
                var terminal = _terminal;
                return terminal == null ? null : terminal.SlavePath;
            }
        }

        /// <summary>
        /// Plugs the device in over USB: its serial port (a pseudo-terminal) joins the USB
        /// serial-port list with the device's hardware id. The list's arrival handlers run before
        /// this returns.
        /// </summary>
        public void AttachUsb()
        {
            var terminal = new PseudoTerminal();
            _terminal = terminal;
            Serve("USB " + terminal.SlavePath, buffer => terminal.Read(buffer, 0, buffer.Length),
                bytes => terminal.Write(bytes, 0, bytes.Length));
            UsbSerialPortList.Add(terminal.SlavePath, HardwareID.VendorID, HardwareID.ProductID);
        }

        /// <summary>
        /// Unplugs the USB link: the port leaves the list, then closes.
        /// </summary>
        public void DetachUsb()
        {
            var terminal = _terminal;
            _terminal = null;
            if (terminal == null) return;
            UsbSerialPortList.Remove(terminal.SlavePath);
            terminal.Dispose();
        }

        /// <summary>
        /// Connects in to a host listening on this machine's port, as the device does over its
        /// network link.
        /// </summary>
        public void ConnectTcp(int port)
        {
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            _tcpClient = client;
            var stream = client.GetStream();
            Serve("TCP " + port, buffer => stream.Read(buffer, 0, buffer.Length),
                bytes => stream.Write(bytes, 0, bytes.Length));
        }

        /// <summary>
        /// Closes the TCP connection.
        /// </summary>
        public void DisconnectTcp()
        {
            var client = _tcpClient;
            _tcpClient = null;
            if (client != null) client.Close();
        }

        /// <summary>
        /// Puts the device's access point (an open network) in range of the Wi-Fi stand-in.
        /// </summary>
        public void AttachWifi(string ssid)
        {
            _ssid = ssid;
            WlanService.AddAccessPoint(ssid);
        }

        /// <summary>
        /// Takes the access point out of range; a connection to it drops.
        /// </summary>
        public void DetachWifi()
        {
            var ssid = _ssid;
            _ssid = null;
            if (ssid != null) WlanService.RemoveAccessPoint(ssid);
        }

        public void Dispose()
        {
            DetachUsb();
            DisconnectTcp();
            DetachWifi();
        }

        /// <summary>
        /// Serves one link: a thread reads the wire until it ends, and the framing server makes
        /// text commands of what it reads and frames the answers.
        /// </summary>
        void Serve(string name, Func<byte[], int> read, Action<byte[]> write)
        {
            var link = new DeviceLink(write);
            var server = new SCFByteStreamServer(link);
            server.MessageReceived += (s, msg) =>
            {
                if (server.ReceiveAsBinary)
                    ReceivePayload(server, msg.Payload);
                else
                    Answer(server, Encoding.UTF8.GetString(msg.Payload));
            };
            new Thread(() =>
            {
                var buffer = new byte[4096];
                try
                {
                    int n;
                    while ((n = read(buffer)) > 0)
                        link.Receive(buffer.Take(n).ToArray());
                }
                catch (Exception ex)
                {
                    Logger.Debug("{0} ended: {1}", name, ex.Message);
                }
                link.Dispose();
            }) { IsBackground = true, Name = "SimulatedScfDevice " + name }.Start();
        }

        #endregion

        #region Commands

        void Answer(SCFByteStreamServer server, string line)
        {
            lock (_lock)
            {
                if (!IsResponding) return;
                _link = server;
                string reply = Reply(line);
                if (reply != null)
                    SendText(reply);
            }
        }

        /// <summary>
        /// Sends a text message on the link of the command being answered (or the last one
        /// answered), as a command's answer or unasked.
        /// </summary>
        void SendText(string text)
        {
            SendFrame((byte)'T', Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Sends a frame of the given type (a video, still, file frame ...) on that link.
        /// </summary>
        void SendFrame(object header, byte[] payload)
        {
            var link = _link;
            try
            {
                if (link != null)
                    link.Send(new SCFBinaryMessage(header, payload));
            }
            catch (Exception ex)
            {
                Logger.Debug("A frame was lost with its link: {0}", ex.Message);
            }
        }

        /// <summary>
        /// The answer to one command line, or null for none.
        /// </summary>
        string Reply(string line)
        {
            var words = line.Trim().Split(Space, 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return null;
            string command = words[0];
            string argument = words.Length > 1 ? words[1].Trim() : null;
            switch (command.ToUpperInvariant())
            {
                case "NOP":
                    return null;
                case "TIM":
                    return "TIM = " + (int)_poweredOn.Elapsed.TotalSeconds;
                case "MOD":
                    return "MOD = " + Model;
                case "SNO":
                    return "SNO = " + SerialNumber;
                case "VER":
                    return "VER = " + FirmwareVersion;
                case "ECH":
                    return "ECH = " + argument;
                case "ULK":
                    if (IsUnlocked) return "ULK = UNLOCKED";
                    SendText("ULK = LOCKED");
                    return "CHG = " + _random.Next(1, int.MaxValue).ToString("X8");
                case "RSP":
                    return "RSP = " + (IsUnlocked ? "1" : "0");
            }

            Func<string, string> answer;
            if (_commands.TryGetValue(command, out answer))
            {
                // A command it cannot carry out is answered as an unknown one.
                try
                {
                    return answer(argument);
                }
                catch (Exception ex)
                {
                    Logger.Debug("{0} cannot be carried out: {1}", line, ex.Message);
                    return "??" + command + "??";
                }
            }

            string value;
            if (argument != null)
            {
                _settings[command] = argument;
                return command + " = " + argument;
            }
            if (_settings.TryGetValue(command, out value))
                return command + " = " + value;
            return "??" + command + "??";
        }

        #endregion
    }
}
