// Stand-in for a PowerChek power meter (HID 158E:2022 and Bluetooth): the simulated meter with the
// PowerChek message set where it differs from the Minnow one. Over Bluetooth it listens on a
// 127.0.0.1 port registered with the 32feet stand-in and speaks the PowerChek frames (12 bytes in,
// 20 bytes out) and answers the heartbeat until a test stops it.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EVTARA.FIT.USBPowerMeter;
using InTheHand.Net;
using OSStubs;

namespace Simulators
{
    public class SimulatedPowerChek : SimulatedMeter
    {
        static readonly byte[] FrameHeader = { 0x00, 0x91, 0x01, 0x00 };

        readonly object _btLock = new object();
        TcpListener _listener;
        NetworkStream _btStream;

        public SimulatedPowerChek(uint serialNumber, Version firmwareVersion, long bluetoothAddress)
            : base(new byte[] { 0 }.Concat(BitConverter.GetBytes(serialNumber)).Concat(new byte[2]).ToArray(),
                firmwareVersion, DeviceType.PowerChek, 0x158E, 0x2022)
        {
            PcbaSerialNumber = serialNumber;
            BluetoothAddress = new BluetoothAddress(bluetoothAddress);
            AnswersHeartbeat = true;
        }

        public uint PcbaSerialNumber { get; private set; }
        public BluetoothAddress BluetoothAddress { get; private set; }
        public bool AnswersHeartbeat { get; set; }
        public int SelectedTip { get; private set; }

        /// <summary>
        /// Puts the meter in Bluetooth range; a connection reaches it over a loopback socket.
        /// </summary>
        public void AttachBluetooth()
        {
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            SimulatedBluetoothDevices.Register(BluetoothAddress, ((IPEndPoint)_listener.LocalEndpoint).Port);
            var listener = _listener;
            new Thread(() => ServeBluetooth(listener)) { IsBackground = true, Name = "SimulatedPowerChek BT" }.Start();
            StartReadings();
        }

        public void DetachBluetooth()
        {
            SimulatedBluetoothDevices.Unregister(BluetoothAddress);
            if (_listener != null) _listener.Stop();
            lock (_btLock)
            {
                if (_btStream != null) _btStream.Close();
                _btStream = null;
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            DetachBluetooth();
        }

        void ServeBluetooth(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    var stream = client.GetStream();
                    lock (_btLock) _btStream = stream;
                    var frame = new byte[12];
                    try
                    {
                        while (ReadFrame(stream, frame))
                            Receive(frame.Skip(FrameHeader.Length).ToArray());
                    }
                    catch (Exception)
                    {
                        // The link was closed.
                    }
                    lock (_btLock)
                    {
                        if (_btStream == stream) _btStream = null;
                    }
                    client.Close();
                }
            }
            catch (Exception)
            {
                // The meter left Bluetooth range.
            }
        }

        static bool ReadFrame(NetworkStream stream, byte[] frame)
        {
            for (int read = 0, n; read < frame.Length; read += n)
                if ((n = stream.Read(frame, read, frame.Length - read)) == 0)
                    return false;
            return true;
        }

        protected override void Transmit(byte[] msg)
        {
            base.Transmit(msg);
            lock (_btLock)
            {
                if (_btStream == null) return;
                var frame = new byte[20];
                FrameHeader.CopyTo(frame, 0);
                Array.Copy(msg, 0, frame, FrameHeader.Length, Math.Min(16, msg.Length));
                try
                {
                    _btStream.Write(frame, 0, frame.Length);
                }
                catch (Exception)
                {
                    _btStream = null;
                }
            }
        }

        protected override void Answer(byte[] msg)
        {
            switch (msg[0])
            {
                case PowerChekMessageIDs.GetPCBASerialNumber:
                    Send(msg[0], 0, BitConverter.GetBytes(PcbaSerialNumber));
                    break;
                case PowerChekMessageIDs.GetReadingValues:
                    SendReading();
                    break;
                case PowerChekMessageIDs.GetSelectedTip:
                    Send(msg[0], (byte)SelectedTip);
                    break;
                case PowerChekMessageIDs.SetSelectedTip:
                    SelectedTip = msg[1];
                    Send(msg[0], 1);
                    break;
                case PowerChekMessageIDs.BluetoothHeartbeat:
                    if (AnswersHeartbeat)
                        Send(msg[0], msg.Skip(1).Take(6).ToArray());
                    break;
                case DeviceMessageIDs.BootPowerChek:
                    EnterDfuBootloader(0x2FED);
                    break;
                case DeviceMessageIDs.BootDevice:
                    // Not a PowerChek message.
                    break;
                default:
                    base.Answer(msg);
                    break;
            }
        }
    }
}
