// Stand-in for an SCF device, continued: what it does with firmware. It takes payload uploads
// (UPL), summing each block's checksum from the bytes it received; flashes the Intel HEX image
// uploaded (FBI), after which its firmware version is the one in the image's version block, and
// only while it is unlocked; keeps a factory reset state (FR: its hardware compatibility from its
// hardware id, a reset count, the progress flag, the chunks re-imaged); and as a handset answers
// the update steps from its file store and state (the update notices after a flash, the Wi-Fi
// module's update, the selected language). An OLP-82 holds a V2 power meter (the simulated meter
// of part 002, with its V2 bootloader) on its TWI bus, which TWI WRITE and TWI READ reach.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using EVTARA.FIT.Devices;
using EVTARA.FIT.SmartClassFiber;
using EVTARA.FIT.USBPowerMeter;

namespace Simulators
{
    public partial class SimulatedScfDevice
    {
        #region Firmware state

        /// <summary>
        /// The V2 power meter of an OLP-82: the simulated meter, on the handset's TWI bus instead
        /// of USB. Its last message out waits there to be read.
        /// </summary>
        sealed class TwiPowerMeter : SimulatedMeter
        {
            public byte[] LastSent = new byte[0];

            public TwiPowerMeter()
                : base(new byte[] { 0x02, 0x1E, 3, 1, 5, 0x41, 0x42 }, new Version(1, 0, 0), DeviceType.MP_60)
            {
            }

            /// <summary>
            /// It is not on USB: coming back from its bootloader, it is on the TWI bus again.
            /// </summary>
            public override void Attach()
            {
            }

            public void Write(byte[] msg)
            {
                Receive(msg);
            }

            protected override void Transmit(byte[] msg)
            {
                LastSent = msg;
            }
        }

        // The code sections where a firmware image keeps its version block: a 4-byte tag, then
        // major, minor and build, and the revision at 0x10 (little-endian ints).
        static readonly uint[] CodeSections = { 0x70000000, 0x20000000 };

        // The payload upload under way: the bytes uploads have brought (from offset 0), the block
        // being received, and what of it is still to come.
        byte[] _uploaded = new byte[0];
        int _blockOffset, _blockSize, _blockReceived, _blockSum;

        readonly SortedDictionary<int, byte[]> _reimaged = new SortedDictionary<int, byte[]>();
        string _resetChecksum, _language = "en-US";
        bool _isHandsetBoard, _resetInProgress;

        /// <summary>
        /// Set by a test: the link spoils the first byte of the next upload block.
        /// </summary>
        public bool CorruptNextUpload { get; set; }

        /// <summary>
        /// How many factory resets it has had, as the host writes it back.
        /// </summary>
        public int FactoryResetCount { get; private set; }

        /// <summary>
        /// The chunks a factory reset re-imaged, by offset (a copy).
        /// </summary>
        public IDictionary<int, byte[]> ReimagedChunks
        {
            get { lock (_lock) return new SortedDictionary<int, byte[]>(_reimaged); }
        }

        /// <summary>
        /// The V2 power meter on its TWI bus (an OLP-82), or null.
        /// </summary>
        public SimulatedMeter V2Opm { get; private set; }

        #endregion

        partial void AddFirmwareCommands()
        {
            if (Model.StartsWith("OLP-82", StringComparison.OrdinalIgnoreCase))
                V2Opm = new TwiPowerMeter();

            _commands["UPL"] = Upload;
            _commands["FBI"] = argument =>
            {
                // A locked device flashes nothing; an image it cannot read is not flashed.
                Version version = IsUnlocked ? ImageVersion(_uploaded) : null;
                _uploaded = new byte[0];
                if (version == null)
                    return "FBI = 0";
                FirmwareVersion = version.ToString();
                // The new firmware wants its files (update part 2) and its Wi-Fi module's update.
                if (_isHandsetBoard)
                {
                    SendText("UPDATE = 1");
                    SendText("UPDATE_WIFI = 1");
                    _settings["UPDATE_WIFI"] = "1";
                }
                return "FBI = 1";
            };
            _commands["FR"] = FactoryReset;
            _commands["WIFI"] = argument =>
            {
                // "UPDATE" updates the Wi-Fi module when its update is pending: 1, else 0.
                string pending;
                bool updating = _settings.TryGetValue("UPDATE_WIFI", out pending) && pending == "1";
                if (updating)
                    SendText("UPDATE_WIFI = " + (_settings["UPDATE_WIFI"] = "0"));
                return "WIFI UPDATE = " + (updating ? "1" : "0");
            };
            _commands["LANGUAGE"] = argument =>
            {
                // Selects a language whose pack is on its card (en-US is built in).
                if (argument != null && (argument.Equals("en-US", StringComparison.OrdinalIgnoreCase) || _files.ContainsKey("LANGUAGE/" + argument + "/STRINGS.TXT")))
                    _language = argument;
                return "LANGUAGE = " + _language;
            };
            _commands["TWI"] = argument =>
            {
                // "WRITE 0x70 0x<bytes>" hands the bytes to the power meter (address 0x70), "READ
                // 0x70 n" reads n bytes of its last message, after the address and count.
                var words = (argument ?? "").Split(Space, StringSplitOptions.RemoveEmptyEntries);
                var meter = V2Opm as TwiPowerMeter;
                if (meter == null || words.Length < 3 || words[1] != "0x70")
                    return null;
                if (words[0].ToUpperInvariant() == "WRITE")
                {
                    string hex = words[2].Substring(2);
                    meter.Write(Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray());
                    return null;
                }
                int count = int.Parse(words[2], CultureInfo.InvariantCulture);
                return "RX = 0x70 " + count + string.Concat(Enumerable.Range(0, count)
                    .Select(i => string.Format(" 0x{0:X2}", i < meter.LastSent.Length ? meter.LastSent[i] : 0)));
            };
        }

        #region Payload upload

        /// <summary>
        /// "UPL size offset" announces a block of an upload: the link then takes the next size
        /// bytes as the block, which lands at that offset of what the upload brings.
        /// </summary>
        string Upload(string argument)
        {
            var words = (argument ?? "").Split(Space, StringSplitOptions.RemoveEmptyEntries);
            int size, offset;
            if (words.Length < 2 || !int.TryParse(words[0], out size) || !int.TryParse(words[1], out offset)
                || size <= 0 || offset < 0 || offset > _uploaded.Length)
                return "UPL = 0";
            _blockOffset = offset;
            _blockSize = size;
            _blockReceived = _blockSum = 0;
            Array.Resize(ref _uploaded, offset + size);
            _link.ReceiveAsBinary = true;
            return "UPL = 1";
        }

        /// <summary>
        /// Bytes of the block announced: once all are in, the link takes commands again and the
        /// block's size and byte sum are reported. What came after the block is taken as commands.
        /// </summary>
        partial void ReceivePayload(SCFByteStreamServer server, byte[] bytes)
        {
            lock (_lock)
            {
                int n = Math.Min(bytes.Length, _blockSize - _blockReceived);
                if (CorruptNextUpload && n > 0)
                {
                    bytes[0] ^= 0xFF;
                    CorruptNextUpload = false;
                }
                Array.Copy(bytes, 0, _uploaded, _blockOffset + _blockReceived, n);
                for (int i = 0; i < n; i++)
                    _blockSum += bytes[i];
                _blockReceived += n;
                if (_blockReceived < _blockSize)
                    return;
                server.ReceiveAsBinary = false;
                _link = server;
                SendText(string.Format("UPL = 1 : {0} {1:X}", _blockSize, _blockSum));
                foreach (string line in Encoding.UTF8.GetString(bytes, n, bytes.Length - n).Split('\r'))
                    Answer(server, line);
            }
        }

        #endregion

        #region Flash and factory reset

        /// <summary>
        /// The version in the version block of an Intel HEX image, or null when the image is not
        /// one (a line that is no record, a bad record checksum) or has no version block.
        /// </summary>
        static Version ImageVersion(byte[] image)
        {
            var flash = new Dictionary<uint, byte>();
            var parser = new IntelHexParser();
            try
            {
                foreach (string line in Encoding.ASCII.GetString(image).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var record = parser.ParseRecord(line);
                    if (line[0] != ':' || !record.IsCrcCorrect)
                        return null;
                    if (record.Type == RecordType.DATA)
                        for (int i = 0; i < record.Length; i++)
                            flash[record.Address + (uint)i] = record.Data[i];
                }
                foreach (uint section in CodeSections.Where(s => flash.ContainsKey(s + 4)))
                {
                    Func<uint, int> word = at => BitConverter.ToInt32(Enumerable.Range(0, 4).Select(i => flash[section + at + (uint)i]).ToArray(), 0);
                    return new Version(word(4), word(8), word(12), word(16));
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Not a firmware image: {0}", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// FR HWCOMPAT (its hardware compatibility: the low byte of its product id), COUNT [n],
        /// PROGRESS [1|0], CHECKSUM token (the byte sum, in hex, of the chunk to come, whose upload
        /// it then asks for), REIMAGE offset (writes the chunk uploaded there if its sum is the one
        /// announced) and FINALIZE; "0" is success.
        /// </summary>
        string FactoryReset(string argument)
        {
            var words = (argument ?? "").Split(Space, StringSplitOptions.RemoveEmptyEntries);
            string step = words.Length > 0 ? words[0].ToUpperInvariant() : "";
            string value = words.Length > 1 ? words[1] : null;
            string answer = "0";
            int number;
            switch (step)
            {
                case "HWCOMPAT":
                    answer = (HardwareID.ProductID & 0xFF).ToString(CultureInfo.InvariantCulture);
                    break;
                case "COUNT":
                    if (int.TryParse(value, out number))
                        FactoryResetCount = number;
                    answer = FactoryResetCount.ToString(CultureInfo.InvariantCulture);
                    break;
                case "PROGRESS":
                    if (value != null)
                        _resetInProgress = value == "1";
                    answer = _resetInProgress ? "1" : "0";
                    break;
                case "CHECKSUM":
                    _resetChecksum = value;
                    _uploaded = new byte[0];
                    break;
                case "REIMAGE":
                    int sum = _uploaded.Sum(b => (int)b), expected;
                    if (!int.TryParse(value, out number) || !int.TryParse(_resetChecksum, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out expected)
                        || _uploaded.Length == 0 || sum != expected)
                        answer = "-1";
                    else
                        _reimaged[number] = _uploaded;
                    _uploaded = new byte[0];
                    break;
                case "FINALIZE":
                    _resetInProgress = false;
                    break;
                default:
                    return "??FR??";
            }
            return "FR " + step + " = " + answer;
        }

        #endregion
    }
}
