// Stand-in for a USB power meter of the Minnow family (HID 03EB:2013): a simulated device on the
// simulated HID bus. It keeps its own state and answers each message the Minnow device interface
// sends from that state, and sends readings unasked as a meter does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using EVTARA.FIT.USBPowerMeter;
using OSStubs;

namespace Simulators
{
    public class SimulatedMeter : IDisposable
    {
        const byte GetOp = 0;

        /// <summary>
        /// The wavelength calibration store commands, in the order the calibration values are sent.
        /// </summary>
        static readonly byte[] WaveCalIDs = { 0x5A, 0x5B, 0x5C, 0x60, 0x61 };

        readonly object _lock = new object();
        readonly Dictionary<int, double> _inputPower = new Dictionary<int, double>();
        readonly Random _random = new Random();
        SimulatedHidDevice _device;
        Timer _readingTimer;
        int _upperCalIndex;

        public SimulatedMeter(byte[] serialNumber, Version firmwareVersion, DeviceType deviceType)
            : this(serialNumber, firmwareVersion, deviceType, 0x03EB, 0x2013)
        {
        }

        protected SimulatedMeter(byte[] serialNumber, Version firmwareVersion, DeviceType deviceType, int vendorId, int productId)
        {
            VendorId = vendorId;
            ProductId = productId;
            SerialNumber = serialNumber;
            FirmwareVersion = firmwareVersion;
            FirmwareVersionV2 = new Version(2, 0, 0);
            DeviceType = deviceType;
            Wavelength = 1310;
            Threshold = double.NaN;
            PowerLevel = 3;
            StoredWavelengths = new List<int> { 850, 1310, 1550 };
            StoredRecords = new List<byte[]>();
            ResistorCalibration = new double[8];
            WavelengthCalibration = new Dictionary<byte, double>();
            ReadingIntervalMs = 200;
        }

        #region State
        public int VendorId { get; private set; }
        public int ProductId { get; private set; }
        public byte[] SerialNumber { get; private set; }
        public Version FirmwareVersion { get; set; }
        public Version FirmwareVersionV2 { get; set; }
        public DeviceType DeviceType { get; private set; }

        /// <summary>
        /// The meter starts locked and refuses every unlock answer; only a test sets this.
        /// </summary>
        public bool IsUnlocked { get; set; }

        public int Wavelength { get; private set; }
        public bool AutoWavelength { get; private set; }
        public double Threshold { get; private set; }
        public bool PermPowerMode { get; private set; }
        public int PowerLevel { get; private set; }
        public bool IsRefMode { get; private set; }
        public double Reference { get; private set; }
        public List<int> StoredWavelengths { get; private set; }
        public List<byte[]> StoredRecords { get; private set; }
        public double[] ResistorCalibration { get; private set; }
        public Dictionary<byte, double> WavelengthCalibration { get; private set; }
        public int ReadingIntervalMs { get; set; }
        public int BootCount { get; protected set; }

        /// <summary>
        /// Puts light of the given power (dBm) and wavelength on the meter's input.
        /// </summary>
        public void SetInputPower(int wavelength, double dBm)
        {
            lock (_lock) _inputPower[wavelength] = dBm;
        }
        #endregion

        #region Bus
        public bool IsAttached
        {
            get { return _device != null; }
        }

        public virtual void Attach()
        {
            var device = SimulatedHidBus.Attach(VendorId, ProductId, 65, 65);
            _device = device;
            new Thread(() => Serve(device)) { IsBackground = true, Name = "SimulatedMeter" }.Start();
            StartReadings();
        }

        /// <summary>
        /// The meter sends a reading every ReadingIntervalMs on the links it has.
        /// </summary>
        protected void StartReadings()
        {
            if (_readingTimer == null)
                _readingTimer = new Timer(o => { lock (_lock) SendReading(); }, null, ReadingIntervalMs, ReadingIntervalMs);
        }

        public void Detach()
        {
            var device = _device;
            _device = null;
            if (device != null) SimulatedHidBus.Detach(device);
        }

        public virtual void Dispose()
        {
            if (_dfuBootloader != null) _dfuBootloader.Dispose();
            if (_v2Bootloader != null) SimulatedHidBus.Detach(_v2Bootloader);
            if (_readingTimer != null) _readingTimer.Dispose();
            Detach();
        }

        public void PressButton()
        {
            Send(DeviceMessageIDs.ButtonPress_Resp);
        }

        public void ReleaseButton()
        {
            Send(DeviceMessageIDs.ButtonRelease_Resp);
        }

        /// <summary>
        /// Stores the current reading, as the meter's store key does.
        /// </summary>
        public void StoreReading()
        {
            lock (_lock) StoredRecords.Add(ReadingBytes());
        }

        protected void Send(byte id, params object[] parts)
        {
            Transmit(Bytes(id, Bytes(parts)));
        }

        /// <summary>
        /// Sends a message on every link the meter has.
        /// </summary>
        protected virtual void Transmit(byte[] msg)
        {
            var device = _device;
            if (device != null)
                device.WriteReport(new byte[] { 0 }.Concat(msg).ToArray());
        }

        void Serve(SimulatedHidDevice device)
        {
            byte[] report;
            while ((report = device.ReadReport()) != null)
                Receive(report.Skip(1).ToArray());
        }

        protected void Receive(byte[] msg)
        {
            lock (_lock) Answer(msg);
        }
        #endregion

        #region Messages
        protected void SendReading()
        {
            Send(DeviceMessageIDs.GetReadingValues_Resp, ReadingBytes());
        }

        /// <summary>
        /// Power at the input for the selected wavelength (less the reference in reference mode),
        /// wavelength, frequency, flags, reading type, range resistor, temperature.
        /// </summary>
        byte[] ReadingBytes()
        {
            if (AutoWavelength && _inputPower.Count > 0)
                Wavelength = _inputPower.Keys.First();
            double power;
            bool hasLight = _inputPower.TryGetValue(Wavelength, out power);
            if (!hasLight) power = -70;
            if (IsRefMode) power -= Reference;
            byte flags = (byte)((AutoWavelength ? 1 : 0) | (IsRefMode ? 2 : 0)
                | (!double.IsNaN(Threshold) && power < Threshold ? 8 : 0));
            var type = hasLight ? ReadingValueType.Valid : ReadingValueType.Low;
            return Bytes(Single(power), UInt16(Wavelength), UInt16(0), flags, (byte)type,
                (byte)(hasLight ? 3 : 7), Single(31.5));
        }

        protected virtual void Answer(byte[] msg)
        {
            byte id = msg[0];
            switch (id)
            {
                case DeviceMessageIDs.GetReadingValues:
                    SendReading();
                    break;
                case DeviceMessageIDs.GetFirmwareVer:
                    Send(DeviceMessageIDs.GetFirmwareVer_Resp, VersionBytes(FirmwareVersion));
                    break;
                case DeviceMessageIDs.GetFirmwareVerV2:
                    Send(id, VersionBytes(FirmwareVersionV2));
                    break;
                case DeviceMessageIDs.GetDeviceType:
                    Send(id, (byte)DeviceType);
                    break;
                case DeviceMessageIDs.GetSerialNumber:
                    Send(id, SerialNumber);
                    break;
                case DeviceMessageIDs.GetUnlockChallenge:
                    var challenge = new byte[8];
                    _random.NextBytes(challenge);
                    Send(id, challenge);
                    break;
                case DeviceMessageIDs.Unlock:
                    Send(id, IsUnlocked ? 1 : 0);
                    break;
                case DeviceMessageIDs.SetWavelength:
                    Wavelength = BitConverter.ToUInt16(msg, 1);
                    Send(DeviceMessageIDs.SetWavelength_Resp, UInt16(Wavelength));
                    break;
                case DeviceMessageIDs.GetWavelength:
                    Send(id, UInt16(Wavelength));
                    break;
                case DeviceMessageIDs.SetAutoWaveMode:
                    if (msg[1] != GetOp) AutoWavelength = msg[2] != 0;
                    Send(id, AutoWavelength ? 1 : 0);
                    break;
                case DeviceMessageIDs.AddWavelength:
                    int added = BitConverter.ToUInt16(msg, 1);
                    bool canAdd = !StoredWavelengths.Contains(added) && StoredWavelengths.Count < 10;
                    if (canAdd) StoredWavelengths.Add(added);
                    Send(id, canAdd ? 1 : 0);
                    break;
                case DeviceMessageIDs.DelWavelength:
                    Send(id, StoredWavelengths.Remove(BitConverter.ToUInt16(msg, 1)) ? 1 : 0);
                    break;
                case DeviceMessageIDs.GetDeviceWavlengths:
                    Send(id, (byte)StoredWavelengths.Count, StoredWavelengths.SelectMany(UInt16).ToArray());
                    break;
                case DeviceMessageIDs.SetPermMode:
                    if (msg[1] != GetOp) PermPowerMode = msg[2] != 0;
                    Send(id, PermPowerMode ? 1 : 0);
                    break;
                case DeviceMessageIDs.SetThreshold:
                    Threshold = BitConverter.ToSingle(msg, 1);
                    Send(DeviceMessageIDs.GetThreshold_Resp, Single(Threshold));
                    break;
                case DeviceMessageIDs.GetThreshold:
                    Send(id, Single(Threshold));
                    break;
                case DeviceMessageIDs.SetDBMode:
                    if (msg[1] != GetOp) IsRefMode = msg[2] != 0;
                    Send(id, IsRefMode ? 1 : 0);
                    break;
                case DeviceMessageIDs.SetReference:
                    double power;
                    Reference = _inputPower.TryGetValue(Wavelength, out power) ? power : -70;
                    Send(id, 1);
                    break;
                case DeviceMessageIDs.HPWavCal:
                    Send(id, (byte)_upperCalIndex++);
                    break;
                case DeviceMessageIDs.EndCalibration:
                case DeviceMessageIDs.CalSavedToEEProm:
                    Send(id, Encoding.ASCII.GetBytes("OK"));
                    break;
                case DeviceMessageIDs.PowerLevel:
                    if (msg[1] != GetOp) PowerLevel = msg[2];
                    Send(id, (byte)PowerLevel);
                    break;
                case DeviceMessageIDs.GetStoredValueCount:
                    Send(id, UInt16(StoredRecords.Count));
                    break;
                case DeviceMessageIDs.ClearStoredValues:
                    StoredRecords.Clear();
                    Send(id, 1);
                    break;
                case DeviceMessageIDs.GetStoredValue:
                    if (msg[1] < StoredRecords.Count)
                        Send(id, msg[1], StoredRecords[msg[1]]);
                    break;
                case DeviceMessageIDs.RequestCalValues:
                    for (int part = 0; part < 4; part++)
                        Send((byte)(DeviceMessageIDs.ResistorCalValuesPart1 + part),
                            Single(ResistorCalibration[2 * part]), Single(ResistorCalibration[2 * part + 1]));
                    for (int part = 0; part < WaveCalIDs.Length; part++)
                    {
                        double value;
                        WavelengthCalibration.TryGetValue(WaveCalIDs[part], out value);
                        Send((byte)(DeviceMessageIDs.WavelengthCalValuesPart1 + part), Single(value));
                    }
                    break;
                case DeviceMessageIDs.BootDevice:
                    EnterDfuBootloader(0x2FF9);
                    break;
                case DeviceMessageIDs.BootIntoV2FwUpdateMode:
                    if (msg.Skip(1).Take(V2FwUpdateKey.Length).SequenceEqual(V2FwUpdateKey))
                        new Thread(EnterV2Bootloader) { IsBackground = true }.Start();
                    break;
                default:
                    if (id >= DeviceMessageIDs.StoreFirstValue && id <= DeviceMessageIDs.StoreEightValue)
                    {
                        ResistorCalibration[id - DeviceMessageIDs.StoreFirstValue] = BitConverter.ToSingle(msg, 1);
                        Send(id, msg.Skip(1).Take(4).ToArray());
                    }
                    else if (WaveCalIDs.Contains(id))
                    {
                        WavelengthCalibration[id] = BitConverter.ToSingle(msg, 1);
                        Send(id, 0, msg.Skip(1).Take(4).ToArray());
                    }
                    break;
            }
        }

        SimulatedDfuBootloader _dfuBootloader;

        /// <summary>
        /// The meter leaves the bus for its DFU bootloader, and comes back when the bootloader
        /// restarts, with the version it was flashed with.
        /// </summary>
        protected void EnterDfuBootloader(int bootloaderProductId)
        {
            BootCount++;
            new Thread(() =>
            {
                Thread.Sleep(100);
                Detach();
                _dfuBootloader = new SimulatedDfuBootloader(bootloaderProductId, version =>
                {
                    FirmwareVersion = version;
                    new Thread(() => { Thread.Sleep(300); Attach(); }) { IsBackground = true }.Start();
                });
            }) { IsBackground = true }.Start();
        }

        #region V2 bootloader
        static readonly byte[] V2FwUpdateKey = { 0x42, 0x16, 0x67, 0x00, 0x45, 0x83, 0x27, 0x41 };
        const int FlashSize = 0x100000;
        const int FlashVersionAddress = 0x10000;

        byte[] _flash = Enumerable.Repeat((byte)0xFF, FlashSize).ToArray();
        SimulatedHidDevice _v2Bootloader;

        /// <summary>
        /// Set by a test: the next program command stores a wrong byte.
        /// </summary>
        public bool CorruptNextWrite { get; set; }

        /// <summary>
        /// The meter leaves the bus and its V2 bootloader (HID 04D8:003D) takes its place. The
        /// bootloader speaks the framed commands of V2OpmFwUpdStream: erase (0x02), program one
        /// Intel HEX record (0x03), CRC of a flash range (0x04) and reboot (0x05), after which the
        /// meter comes back with the version held at the start of the program (0x10000).
        /// </summary>
        void EnterV2Bootloader()
        {
            Thread.Sleep(100);
            Detach();
            var bootloader = _v2Bootloader = SimulatedHidBus.Attach(0x04D8, 0x003D, 65, 65);
            var parser = new IntelHexParser();
            byte[] report;
            while ((report = bootloader.ReadReport()) != null)
            {
                var request = V2OpmFwUpdStream.UnwrapPayload(report.Skip(1).ToArray());
                if (request == null || request.Length == 0)
                    continue;
                byte[] reply = { request[0] };
                switch (request[0])
                {
                    case 0x02:
                        _flash = Enumerable.Repeat((byte)0xFF, FlashSize).ToArray();
                        break;
                    case 0x03:
                        var record = parser.ParseRecord(request.Skip(1).ToArray());
                        if (record.Type == RecordType.DATA && record.IsCrcCorrect)
                            Array.Copy(record.Data, 0, _flash, record.Address, record.Length);
                        if (CorruptNextWrite && record.Type == RecordType.DATA)
                        {
                            _flash[record.Address] ^= 0xFF;
                            CorruptNextWrite = false;
                        }
                        break;
                    case 0x04:
                        int start = BitConverter.ToInt32(request, 1), length = BitConverter.ToInt32(request, 5);
                        var crc = V2OpmFwUpdStream.CalculateCRC(_flash.Skip(start).Take(length).ToArray());
                        reply = Bytes(request[0], UInt16(crc));
                        break;
                }
                bootloader.WriteReport(V2OpmFwUpdStream.WrapPayload(reply));
                if (request[0] == 0x05)
                {
                    FirmwareVersionV2 = new Version(_flash[FlashVersionAddress], _flash[FlashVersionAddress + 1],
                        _flash[FlashVersionAddress + 2]);
                    Thread.Sleep(100);
                    SimulatedHidBus.Detach(bootloader);
                    _v2Bootloader = null;
                    Thread.Sleep(500);
                    Attach();
                }
            }
        }
        #endregion

        static byte[] VersionBytes(Version v)
        {
            return new[] { (byte)v.Major, (byte)v.Minor, (byte)Math.Max(0, v.Build) };
        }

        static byte[] UInt16(int value)
        {
            return BitConverter.GetBytes((ushort)value);
        }

        static byte[] Single(double value)
        {
            return BitConverter.GetBytes((float)value);
        }

        static byte[] Bytes(params object[] parts)
        {
            return parts.SelectMany(p => p is byte[] ? (byte[])p : new[] { Convert.ToByte(p) }).ToArray();
        }
        #endregion
    }
}
