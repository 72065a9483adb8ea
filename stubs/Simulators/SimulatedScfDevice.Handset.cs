// Stand-in for an SCF device, continued: the main board of a handset (HD4i, HD4iP, OLP-82,
// OLP-82P) and of the microscopes that carry one (FVAi, FVDi, FiberChek ...). It keeps a small
// file store (directories and files; stored profiles and connectors are files whose name is their
// handle), an image store of groups and singles with their stills, feature maps and reports, a
// battery, the auto-off and screensaver times, a real-time clock, the application mode, the user
// info fields and whether a power meter is plugged in, and stores what payload uploads brought
// (.Firmware.cs). Every answer is computed from this state.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using EVTARA.FIT.Devices;
using EVTARA.FIT.SmartClassFiber;

namespace Simulators
{
    public partial class SimulatedScfDevice
    {
        #region Handset state

        const string ProfileDir = "PROFILES";
        const string ConnectorDir = "CONNECTORS";
        static readonly string[] TimeoutValues = { "NEVER", "1MIN", "5MIN", "10MIN", "30MIN" };
        static readonly Regex FiberLine = new Regex(@"^FIBER (\d+) ACTIVE (ON|OFF)", RegexOptions.Multiline);

        /// <summary>
        /// One image of its image store, and what it keeps with it.
        /// </summary>
        sealed class StoredImage
        {
            public string Handle, Group, Name;
            public int? Defects;
        }

        // Paths are kept as given (no leading or trailing '/') and compared without case, as on
        // its FAT card; "" is the root.
        readonly HashSet<string> _directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "", ProfileDir, ConnectorDir };
        readonly SortedDictionary<string, byte[]> _files = new SortedDictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> _groups = new Dictionary<string, string>();
        readonly List<StoredImage> _images = new List<StoredImage>();
        readonly Dictionary<string, string> _timeouts = new Dictionary<string, string>();
        readonly Dictionary<int, string> _userInfo = new Dictionary<int, string>();
        readonly Stopwatch _clockRunning = Stopwatch.StartNew();
        DateTime _clockSet = new DateTime(2001, 2, 3, 4, 5, 6);
        string _appliedProfile = "1", _appliedConnector = "-1";
        string[] _connectorTest;
        bool _imageStoreLocked, _opmConnected;
        int _nextImage = 1;

        /// <summary>
        /// Its battery charge in percent, or null when no battery is fitted.
        /// </summary>
        public int? BatteryPercent { get; set; }

        /// <summary>
        /// Whether it runs on its charger (the battery charges) rather than on its battery.
        /// </summary>
        public bool OnExternalPower { get; set; }

        /// <summary>
        /// Set by a test: a file its card refuses to save, as a full card would.
        /// </summary>
        public string RefusedFile { get; set; }

        /// <summary>
        /// Its real-time clock, which runs from the time it was last set.
        /// </summary>
        public DateTime Clock
        {
            get { lock (_lock) return _clockSet + _clockRunning.Elapsed; }
        }

        /// <summary>
        /// The files of its store by path (a copy).
        /// </summary>
        public IDictionary<string, byte[]> Files
        {
            get { lock (_lock) return new Dictionary<string, byte[]>(_files, StringComparer.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Whether a power meter is plugged in; plugging one in or out is told to the host.
        /// </summary>
        public bool OpmConnected
        {
            get { return _opmConnected; }
            set
            {
                lock (_lock)
                {
                    if (_opmConnected == value) return;
                    _opmConnected = value;
                    SendText("OPMCXNSTATUS = " + (value ? "1" : "0"));
                }
            }
        }

        /// <summary>
        /// The handset saves an image in its store, as its user does: in a group (made when new)
        /// or single, a still alone or, with a defect count, an inspection of low and high
        /// magnification with feature maps and a report. It tells the host when the save is done.
        /// Returns the image's handle.
        /// </summary>
        public string StoreImage(string name, string group = null, int? defects = null)
        {
            lock (_lock)
            {
                string groupHandle = null;
                if (group != null)
                {
                    groupHandle = _groups.Where(g => g.Value == group).Select(g => g.Key).FirstOrDefault();
                    if (groupHandle == null)
                        _groups[groupHandle = "G" + (_groups.Count + 1)] = group;
                }
                var image = new StoredImage { Handle = "I" + _nextImage++, Group = groupHandle, Name = name, Defects = defects };
                _images.Add(image);
                SendText("SAVE = 1");
                return image.Handle;
            }
        }

        /// <summary>
        /// The microscope tests each fiber of the applied connector: an active fiber passes unless
        /// its index is among the failing ones, an inactive one is ignored. The states are told to
        /// the host, and each fiber's image is kept for the host to fetch.
        /// </summary>
        public void RunConnectorTest(params int[] failing)
        {
            lock (_lock)
            {
                _connectorTest = ConnectorFibers(_appliedConnector)
                    .Select((on, i) => !on ? "IGNORED" : failing.Contains(i) ? "FAIL" : "PASS").ToArray();
                if (_connectorTest.Length == 0)
                    _connectorTest = null;
                else
                    SendText("CONNTST = " + string.Join(",", _connectorTest));
            }
        }

        /// <summary>
        /// It is about to switch off (its power button, or auto-off) and tells the host so.
        /// </summary>
        public void PowerOff()
        {
            lock (_lock) SendText("POWER = OFF");
        }

        #endregion

        partial void AddHandsetCommands()
        {
            // A Dolphin probe has no handset board (every device takes uploads: .Firmware.cs).
            if (!_isHandsetBoard)
                return;

            BatteryPercent = 80;
            _files[ProfileDir + "/1"] = Encoding.UTF8.GetBytes("profilename \"SM UPC\"\r\nfiberkind SM\r\n");
            for (int i = 0; i < 2; i++)
            {
                _timeouts[i + " AUTOOFF"] = i == 0 ? "10MIN" : "NEVER";
                _timeouts[i + " SCREENSAVER"] = i == 0 ? "1MIN" : "5MIN";
            }
            _settings["USBAPP"] = "NONE";
            _settings["APP"] = "PCM";

            _commands["PROFILE"] = argument => StoredFile("PROFILE", ProfileDir, 0x50, "profilename", ref _appliedProfile, argument);
            _commands["CONNECTOR"] = argument => StoredFile("CONNECTOR", ConnectorDir, 0x70, "connectorname", ref _appliedConnector, argument);
            _commands["CONNTST"] = ConnectorTest;
            _commands["IMGSTORE"] = ImageStore;
            _commands["SDC"] = Card;
            _commands["BMP"] = argument =>
            {
                // "PARSE language": the bitmaps uploaded are parsed into the language's BITMAPS.DAT.
                string language = CardPath(argument.Substring("PARSE".Length));
                return "BMP PARSE " + language + " = " + (SaveUpload("LANGUAGE/" + language + "/BITMAPS.DAT") ? "1" : "0");
            };
            _commands["FILE"] = argument =>
            {
                string path = CardPath(argument.Substring("GET".Length));
                byte[] data;
                if (!_files.TryGetValue(path, out data))
                    return "FILE GET = -2";
                SendFile(0x4C, path.Split('/').Last(), data);
                return null;
            };
            _commands["BATTERY"] = Battery;
            _commands["TIMEOUT"] = argument =>
            {
                var words = argument.Split(Space, StringSplitOptions.RemoveEmptyEntries);
                string key = words[0] + " " + words[1].ToUpperInvariant();
                if (words.Length > 2 && TimeoutValues.Contains(words[2].ToUpperInvariant()))
                    _timeouts[key] = words[2].ToUpperInvariant();
                return "TIMEOUT " + key + " = " + _timeouts[key];
            };
            _commands["RTC"] = Rtc;
            _commands["USERINFO"] = argument =>
            {
                // "n VALUE" reads the field, "n VALUE "text"" writes it.
                var words = argument.Split(Space, 3, StringSplitOptions.RemoveEmptyEntries);
                int field = int.Parse(words[0], CultureInfo.InvariantCulture);
                if (words.Length > 2)
                    _userInfo[field] = words[2].Trim('"');
                string value;
                _userInfo.TryGetValue(field, out value);
                return "USERINFO " + field + " VALUE = " + value;
            };
            _commands["OPMCXNSTATUS"] = argument => "OPMCXNSTATUS = " + (_opmConnected ? "1" : "0");
        }

        #region Payload upload

        /// <summary>
        /// Stores what the upload brought as the file at the path (its directory must exist), and
        /// ends the upload. False when nothing was uploaded, there is no such directory or a test has
        /// the card refuse the file.
        /// </summary>
        bool SaveUpload(string path)
        {
            if (_uploaded.Length == 0 || !_directories.Contains(CardParent(path)) || path.Equals(RefusedFile, StringComparison.OrdinalIgnoreCase))
                return false;
            _files[path] = _uploaded;
            _uploaded = new byte[0];
            return true;
        }

        #endregion

        #region File store

        static string CardPath(string text)
        {
            return (text ?? "").Trim().Trim('"').Replace('\\', '/').Trim('/');
        }

        static string CardParent(string path)
        {
            int slash = path.LastIndexOf('/');
            return slash < 0 ? "" : path.Substring(0, slash);
        }

        /// <summary>
        /// SDC DIR, MKDIR, DEL and SAVEUPL on its card.
        /// </summary>
        string Card(string argument)
        {
            var words = (argument ?? "").Split(Space, 2, StringSplitOptions.RemoveEmptyEntries);
            string path = CardPath(words.Length > 1 ? words[1] : "");
            switch (words[0].ToUpperInvariant())
            {
                case "DIR":
                    // The listing: START, one text line per entry ("0:path", files with their
                    // size), END.
                    SendText("SDC DIR = START");
                    foreach (string dir in _directories.Where(d => d != "" && CardParent(d).Equals(path, StringComparison.OrdinalIgnoreCase)))
                        SendText("0:" + dir);
                    foreach (var file in _files.Where(f => CardParent(f.Key).Equals(path, StringComparison.OrdinalIgnoreCase)))
                        SendText("0:" + file.Key + " " + file.Value.Length);
                    return "SDC DIR = END";
                case "MKDIR":
                    bool made = !_directories.Contains(path) && !_files.ContainsKey(path) && _directories.Contains(CardParent(path));
                    if (made) _directories.Add(path);
                    return "SDC MKDIR = " + (made ? "1" : "0");
                case "DEL":
                    // A directory goes with all it holds.
                    bool found = _files.Remove(path) | (path != "" && _directories.Remove(path));
                    string under = path + "/";
                    foreach (string file in _files.Keys.Where(f => f.StartsWith(under, StringComparison.OrdinalIgnoreCase)).ToList())
                        _files.Remove(file);
                    _directories.RemoveWhere(d => d.StartsWith(under, StringComparison.OrdinalIgnoreCase));
                    return "SDC DEL = " + (found ? "1" : "0");
                case "SAVEUPL":
                    return "SDC SAVEUPL " + path + " = " + (SaveUpload(path) ? "SUCCESS" : "FAIL");
            }
            return "??SDC??";
        }

        /// <summary>
        /// Sends a file in the file frame: its type, its name in 13 bytes (NUL padded, at most 12
        /// characters, as on its card) and its data.
        /// </summary>
        void SendFile(byte type, string name, byte[] data)
        {
            var payload = new byte[14 + data.Length];
            payload[0] = type;
            var nameBytes = Encoding.UTF8.GetBytes(name);
            Array.Copy(nameBytes, 0, payload, 1, Math.Min(nameBytes.Length, 12));
            Array.Copy(data, 0, payload, 14, data.Length);
            SendFrame(SCFMessageTypes.FileInfo, payload);
        }

        /// <summary>
        /// PROFILE and CONNECTOR: its profiles and connectors are files of a directory, each named
        /// by its handle, with its name on the line that starts with the name key.
        /// COUNT, the map (no argument), GET h, SAVEUPL [h], DEL h and APPLY [h [NV]]; a handle
        /// that is not there gives -2.
        /// </summary>
        string StoredFile(string command, string dir, byte fileType, string nameKey, ref string applied, string argument)
        {
            var words = (argument ?? "").Split(Space, StringSplitOptions.RemoveEmptyEntries);
            var handles = _files.Keys.Where(f => CardParent(f) == dir).Select(f => f.Substring(dir.Length + 1)).ToList();
            string handle = words.Length > 1 ? words[1] : null;
            byte[] data = null;
            if (handle != null) _files.TryGetValue(dir + "/" + handle, out data);
            switch (words.Length > 0 ? words[0].ToUpperInvariant() : "")
            {
                case "":
                    foreach (string h in handles)
                        SendText(command + " \"" + FileName(_files[dir + "/" + h], nameKey) + "\" = " + h);
                    return null;
                case "COUNT":
                    return command + " COUNT = " + handles.Count;
                case "GET":
                    if (data == null) return command + " GET = -2";
                    SendFile(fileType, handle, data);
                    return command + " GET = 0";
                case "SAVEUPL":
                    if (FileName(_uploaded, nameKey) == null)
                        return command + " SAVEUPL = " + (_uploaded.Length == 0 ? "-1" : "-2");
                    handle = handle ?? (handles.Select(h => int.Parse(h)).DefaultIfEmpty(0).Max() + 1).ToString(CultureInfo.InvariantCulture);
                    SaveUpload(dir + "/" + handle);
                    // The host keeps the count once read, so the device tells it of each change.
                    if (!handles.Contains(handle)) SendText(command + " COUNT = " + (handles.Count + 1));
                    return command + " SAVEUPL = 0, HANDLE = " + handle;
                case "DEL":
                    if (data == null) return command + " DEL = -2";
                    _files.Remove(dir + "/" + handle);
                    SendText(command + " COUNT = " + (handles.Count - 1));
                    if (applied == handle)
                    {
                        applied = "-1";
                        SendText(command + " APPLY = " + applied);
                    }
                    return command + " DEL = 0";
                case "APPLY":
                    if (data != null) applied = handle;
                    return command + " APPLY = " + applied;
            }
            return "??" + command + "??";
        }

        /// <summary>
        /// The quoted value of the line of a text file that starts with the key, or null.
        /// </summary>
        static string FileName(byte[] data, string key)
        {
            var match = Regex.Match(Encoding.UTF8.GetString(data), "^" + key + " \"([^\"]*)\"", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// Whether each fiber of a stored connector is active, from its FIBER lines up to its
        /// fiber count; none when there is no such connector.
        /// </summary>
        bool[] ConnectorFibers(string handle)
        {
            byte[] data;
            if (!_files.TryGetValue(ConnectorDir + "/" + handle, out data))
                return new bool[0];
            string text = Encoding.UTF8.GetString(data);
            int count = int.Parse(Regex.Match(text, @"numconnectorfibers (\d+)").Groups[1].Value);
            return FiberLine.Matches(text).Cast<Match>().Where(m => int.Parse(m.Groups[1].Value) < count)
                .Select(m => m.Groups[2].Value == "ON").ToArray();
        }

        #endregion

        #region Images

        /// <summary>
        /// A still in the frame form the host decodes (raw, one byte a pixel): a lit fiber whose
        /// radius follows the magnification, on a background that follows the seed.
        /// </summary>
        static byte[] StoredStill(int nmPerPixel, int seed)
        {
            const int side = 32;
            var frame = ImageFrame(side, nmPerPixel);
            double radius = 62500.0 / nmPerPixel;
            for (int y = 0; y < side; y++)
                for (int x = 0; x < side; x++)
                {
                    double r = Math.Sqrt((x - side / 2) * (x - side / 2) + (y - side / 2) * (y - side / 2));
                    frame[14 + y * side + x] = (byte)(r <= radius ? 200 : 20 + seed % 50);
                }
            return frame;
        }

        /// <summary>
        /// A feature map of the same form: one marked pixel per defect found.
        /// </summary>
        static byte[] StoredFeatureMap(int nmPerPixel, int defects)
        {
            var frame = ImageFrame(32, nmPerPixel);
            for (int i = 0; i < defects; i++)
                frame[14 + 33 * i] = 1;
            return frame;
        }

        static byte[] ImageFrame(int side, int nmPerPixel)
        {
            var frame = new byte[14 + side * side];
            frame[1] = 1;
            frame[2] = frame[4] = (byte)side;
            PutShort(frame, 8, nmPerPixel);
            frame[10] = frame[12] = (byte)(side / 2);
            return frame;
        }

        static string StoredReport(string name, int defects)
        {
            return string.Format("<Inspection Name=\"{0}\" Result=\"{1}\" Defects=\"{2}\"/>", name, defects == 0 ? "Pass" : "Fail", defects);
        }

        /// <summary>
        /// IMGSTORE COUNT, GROUPDIR, DIR, GET h, DEL h|ALL, LOCK, UNLOCK.
        /// </summary>
        string ImageStore(string argument)
        {
            var words = (argument ?? "").Split(Space, StringSplitOptions.RemoveEmptyEntries);
            string handle = words.Length > 1 ? words[1] : null;
            var image = _images.FirstOrDefault(i => i.Handle == handle);
            switch (words[0].ToUpperInvariant())
            {
                case "COUNT":
                    return "IMGSTORE COUNT = " + _groups.Count + "," + _images.Count(i => i.Group == null);
                case "GROUPDIR":
                    // Ends with a blank line: a file frame carries at least two bytes.
                    SendFile(0x47, "GROUPS.DIR", Encoding.UTF8.GetBytes(string.Concat(_groups.Select(g => g.Key + " \"" + g.Value + "\"\r\n")) + "\r\n"));
                    return null;
                case "DIR":
                    if (_images.Count == 0) return "IMGSTORE DIR = 0";
                    // Handle, group, type (a still, or an inspection that passed or failed), name.
                    SendFile(0x44, "IMAGES.DIR", Encoding.UTF8.GetBytes(string.Concat(_images.Select(i => string.Format("{0} {1} {2} \"{3}\"\r\n",
                        i.Handle, i.Group ?? "-", (int)(i.Defects == null ? StoredImageType.Still : i.Defects == 0 ? StoredImageType.Pass : StoredImageType.Fail), i.Name)))));
                    return null;
                case "GET":
                    if (image == null) return "IMGSTORE GET = 0";
                    SendFile(0x65, image.Handle + ".MET", Encoding.UTF8.GetBytes("name \"" + image.Name + "\"\r\ngroup " + (image.Group ?? "-") + "\r\n"));
                    int seed = int.Parse(image.Handle.Substring(1));
                    if (image.Defects == null)
                    {
                        SendFrame(SCFMessageTypes.StillImageFrame, StoredStill(250, seed));
                        return "IMGSTORE GET = 1";
                    }
                    // Low magnification has more nanometres a pixel; its defects are too small to show.
                    SendFrame(SCFMessageTypes.StillImageFrame, StoredStill(500, seed));
                    SendFrame(SCFMessageTypes.StillImageFrame, StoredStill(250, seed));
                    SendFrame(SCFMessageTypes.FeatureMap, StoredFeatureMap(500, 0));
                    SendFrame(SCFMessageTypes.FeatureMap, StoredFeatureMap(250, image.Defects.Value));
                    SendFrame(SCFMessageTypes.InspectionReport, Encoding.UTF8.GetBytes(StoredReport(image.Name, image.Defects.Value)));
                    return "IMGSTORE GET = 1";
                case "DEL":
                    // A group goes with its images; ALL empties the store.
                    bool found = handle == "ALL" ? _images.Count > 0 : _images.RemoveAll(i => i.Handle == handle || i.Group == handle) > 0;
                    if (handle == "ALL") _images.Clear();
                    foreach (string g in _groups.Keys.Where(g => _images.All(i => i.Group != g)).ToList())
                        _groups.Remove(g);
                    return "IMGSTORE DEL = " + (found ? "1" : "0");
                case "LOCK":
                case "UNLOCK":
                    bool locking = words[0].ToUpperInvariant() == "LOCK";
                    bool changed = _imageStoreLocked != locking;
                    _imageStoreLocked = locking;
                    return "IMGSTORE " + words[0].ToUpperInvariant() + " = " + (changed ? "1" : "0");
            }
            return "??IMGSTORE??";
        }

        /// <summary>
        /// CONNTST GET i sends fiber i's image and feature map of the last connector test;
        /// CONNTST SENDSTITCH the image of the whole connector, its fiber centres laid out by the
        /// applied connector's rows, columns and spacings.
        /// </summary>
        string ConnectorTest(string argument)
        {
            var words = (argument ?? "").Split(Space, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > 1 && words[0].ToUpperInvariant() == "GET")
            {
                int index = int.Parse(words[1], CultureInfo.InvariantCulture);
                if (_connectorTest == null || index >= _connectorTest.Length || _connectorTest[index] == "IGNORED")
                    return "CONNTST GET = 0";
                int defects = _connectorTest[index] == "FAIL" ? 3 : 0;
                SendFrame(SCFMessageTypes.StillImageFrame, StoredStill(250, index));
                SendFrame(SCFMessageTypes.FeatureMap, StoredFeatureMap(250, defects));
                return "CONNTST GET = 1";
            }
            if (_connectorTest == null)
                return "CONNTST SENDSTITCH = -1";
            byte[] data = _files[ConnectorDir + "/" + _appliedConnector];
            string text = Encoding.UTF8.GetString(data);
            Func<string, double> value = key => double.Parse(Regex.Match(text, key + @" ([\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
            int columns = (int)value("numconnectorcolumns"), rows = (int)value("numconnectorrows");
            var image = new SCFConnectorImage(128, 32, _connectorTest.Length) { NMPerPixel = 25000 };
            for (int i = 0; i < _connectorTest.Length; i++)
            {
                image.Centers[i, 0] = (float)(((i % columns) - (columns - 1) / 2.0) * value("columnspacingnm") / 1000);
                image.Centers[i, 1] = (float)(((rows - 1) / 2.0 - i / columns) * value("rowspacingnm") / 1000);
                int x = 64 + (int)(image.Centers[i, 0] * 1000 / image.NMPerPixel), y = 16 - (int)(image.Centers[i, 1] * 1000 / image.NMPerPixel);
                if (x >= 0 && x < 128 && y >= 0 && y < 32)
                    image.Image[y * 128 + x] = 255;
            }
            SendFile(0x4B, "STITCH.BIN", SCFConnectorImage.ToBinary(image));
            return "CONNTST SENDSTITCH = 0";
        }

        #endregion

        #region Battery and clock

        /// <summary>
        /// BATTERY LEVEL, VOLTS, CHARGESTATE and HEALTH, from its charge and its charger; without
        /// a battery there is no level nor voltage to give.
        /// </summary>
        string Battery(string argument)
        {
            string what = (argument ?? "").Trim().ToUpperInvariant();
            int? level = BatteryPercent;
            string value;
            switch (what)
            {
                case "LEVEL":
                    value = level == null ? "N/A" : level.Value.ToString(CultureInfo.InvariantCulture);
                    break;
                case "VOLTS":
                    value = level == null ? "N/A" : (3.3 + 0.009 * level.Value).ToString("0.00", CultureInfo.InvariantCulture);
                    break;
                case "CHARGESTATE":
                    value = level == null ? "N/A" : !OnExternalPower ? "DISCHARGING" : level < 100 ? "CHARGING" : "COMPLETE";
                    break;
                case "HEALTH":
                    value = level == null ? "NO_BATTERY_DETECTED" : "GOOD";
                    break;
                default:
                    return "??BATTERY??";
            }
            return "BATTERY " + what + " = " + value;
        }

        /// <summary>
        /// RTC EPOCH reads the clock in seconds since 1970; RTC SEC|MIN|HOUR|DAY|MONTH|YEAR n sets
        /// one field (a field that would make no date is refused) and answers the field's value.
        /// </summary>
        string Rtc(string argument)
        {
            var words = (argument ?? "").Split(Space, StringSplitOptions.RemoveEmptyEntries);
            DateTime now = Clock;
            string field = words[0].ToUpperInvariant();
            if (field == "EPOCH")
                return "RTC EPOCH = " + (long)(now - new DateTime(1970, 1, 1)).TotalSeconds;
            int at = Array.IndexOf(new[] { "YEAR", "MONTH", "DAY", "HOUR", "MIN", "SEC" }, field);
            if (at < 0)
                return "??RTC??";
            int[] fields = { now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second };
            int n;
            int old = fields[at];
            if (words.Length > 1 && int.TryParse(words[1], out n))
            {
                fields[at] = n;
                try
                {
                    _clockSet = new DateTime(fields[0], fields[1], fields[2], fields[3], fields[4], fields[5]);
                    _clockRunning.Restart();
                }
                catch (ArgumentException)
                {
                    fields[at] = old;
                }
            }
            return "RTC " + field + " = " + fields[at];
        }

        #endregion
    }
}
