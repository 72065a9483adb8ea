// Stand-in for an SCF device, continued: its inspection. It keeps the profile parameters and zones
// it is sent and runs a test on TST or on its own test button: stills of the camera, a feature map
// of each in run-length form, an XML report that grades the particles a test has put on the fiber's
// end face by the zones it holds, then the result code. It runs auto-focus, focus motor moves and
// the motor's calibration on the camera's focus offset, its motor position and its step count, and
// keeps tip calibration tables that it lists, updates and selects.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using EVTARA.FIT.SmartClassFiber;

namespace Simulators
{
    public partial class SimulatedScfDevice
    {
        #region Inspection state

        const int ZoneCount = 6;
        const int CalibrationSlots = 8;
        // The focus motor's travel in steps, and how far a step moves the focus.
        const int MotorTravel = 4000;
        const double MicronsPerStep = 0.5;
        // How far off best focus a face may be for a test to grade it, in µm.
        const double FocusTolerance = 5;
        // How long a test or an auto-focus runs before its result, and a motor move before its
        // end is told, in ms.
        const int RunTime = 200;
        const int MoveTime = 100;
        const byte RunLengthForm = 0xA2;

        /// <summary>
        /// A particle on the fiber's end face: its centre from the fiber's centre and its
        /// diameter, in µm.
        /// </summary>
        sealed class Particle
        {
            public double X, Y, Diameter;
        }

        /// <summary>
        /// A particle a test found: the zone it lies in (-1 outside every active zone) and
        /// whether it is larger than that zone allows.
        /// </summary>
        sealed class Finding
        {
            public Particle Particle;
            public int Zone;
            public bool Fails;
        }

        readonly List<Particle> _particles = new List<Particle>();
        readonly SortedDictionary<int, Dictionary<string, string>> _zones = new SortedDictionary<int, Dictionary<string, string>>();
        readonly SortedDictionary<int, Dictionary<string, string>> _calibrations = new SortedDictionary<int, Dictionary<string, string>>();
        readonly Queue<int> _focusMoves = new Queue<int>();
        int _selectedCalibration;
        int _motorPosition = MotorTravel / 2;
        bool _motorEnabled = true;
        long _motorSteps;
        int _autoFocusCount;
        int _chamferOffset;

        /// <summary>
        /// The most focus motor moves it held at once, the one under way included.
        /// </summary>
        public int MostFocusMovesQueued { get; private set; }

        /// <summary>
        /// Puts a particle on the fiber's end face, x and y from the fiber's centre and the
        /// diameter in µm: it shows dark in the camera's pictures and a test finds it.
        /// </summary>
        public void AddParticle(double x, double y, double diameter)
        {
            lock (_lock) _particles.Add(new Particle { X = x, Y = y, Diameter = diameter });
        }

        /// <summary>
        /// Its user presses the test button: it runs a test as TST does, unasked.
        /// </summary>
        public void PressTestButton()
        {
            lock (_lock)
            {
                string refused = Test();
                if (refused != null) SendText(refused);
            }
        }

        /// <summary>
        /// A fiber is inserted, its end face the given µm off best focus. With auto-focus on
        /// insert ON the device focuses on it, tells the host so when NOTIFYAFONINSERT is ON, and
        /// tests it after when TESTONAUTOFOCUS is ON.
        /// </summary>
        public void InsertFiber(double focusOffset)
        {
            lock (_lock)
            {
                FocusOffset = focusOffset;
                if (Setting("AUTOFOCUSONINSERT") == "ON") AutoFocus(true);
            }
        }

        #endregion

        partial void AddInspectionCommands()
        {
            foreach (string off in new[] { "INSPECTOUTSIDEZONES", "AUTOFOCUSONINSERT", "NOTIFYAFONINSERT", "TESTONAUTOFOCUS", "AUTOLIGHTCAL", "AUTOSIZEANDLIGHT" })
                _settings[off] = "OFF";
            _settings["GREENTHRESHOLD"] = "80";
            _settings["YELLOWTHRESHOLD"] = "50";
            // Centration limits are the FVAi's and FVDi's; the others refuse them.
            if (SCFUtils.GetDeviceType(Model).IsSturgeon())
            {
                _settings["MINCENTRATIONUM"] = "N/A";
                _settings["SHOWCENTERINGLIMIT"] = "OFF";
            }
            else
            {
                _commands["MINCENTRATIONUM"] = argument => "??MINCENTRATIONUM??";
                _commands["SHOWCENTERINGLIMIT"] = argument => "??SHOWCENTERINGLIMIT??";
            }
            // The overlays of tested images: TABLE draws the rings and the table.
            _settings["OVERLAYMODE"] = "NONE";
            _commands["OVERLAYMODE"] = argument =>
            {
                string mode = (argument ?? Setting("OVERLAYMODE")).ToUpperInvariant().Replace("RINGS+TABLE", "TABLE");
                if (mode != "NONE" && mode != "RINGS" && mode != "TABLE") return "??OVERLAYMODE??";
                _settings["OVERLAYMODE"] = mode;
                return "OVERLAYMODE = " + (mode == "TABLE" ? "RINGS+TABLE" : mode);
            };
            // Its factory calibration: the sensor's scale and the camera's exposures as made.
            _calibrations[0] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "ACTIVE", "ON" }, { "NAME", "\"Factory\"" }, { "GAIN", "0" },
                { "UMPERPIXEL", (SensorNmPerPixel / 1000.0).ToString(CultureInfo.InvariantCulture) },
            };
            foreach (string exposure in new[] { "LOWMAGEXPLIVE", "HIGHMAGEXPLIVE", "LOWMAGEXPSTILL", "HIGHMAGEXPSTILL" })
                _calibrations[0][exposure] = _settings[exposure];

            _commands["ZON"] = Zone;
            _commands["TST"] = argument => Test();
            _commands["AUTOFOCUS"] = argument =>
            {
                if (argument == null) return AutoFocus(false);
                return argument.ToUpperInvariant() == "CALIBRATE" ? CalibrateFocus() : "??AUTOFOCUS??";
            };
            _commands["FOCUSMOTOR"] = FocusMotor;
            _commands["AFCOUNT"] = argument => "AFCOUNT = " + _autoFocusCount;
            _commands["STEPCOUNT"] = argument => "STEPCOUNT = " + _motorSteps;
            // The chamfer lies OFFSET motor steps from the end face's best focus; MOVE focuses on it.
            _commands["CHAMFERVIEW"] = argument =>
            {
                var words = (argument ?? "").ToUpperInvariant().Split(Space, StringSplitOptions.RemoveEmptyEntries);
                int offset;
                if (words.Length == 2 && words[0] == "OFFSET" && int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out offset))
                    _chamferOffset = offset;
                else if (words.Length == 1 && words[0] == "MOVE")
                    MoveFocus(_chamferOffset - (int)Math.Round(FocusOffset / MicronsPerStep));
                else if (words.Length != 1 || words[0] != "OFFSET")
                    return "??CHAMFERVIEW??";
                return words[0] == "MOVE" ? "CHAMFERVIEW MOVE = " + _motorPosition : "CHAMFERVIEW OFFSET = " + _chamferOffset;
            };
            _commands["CAL"] = Calibration;
            _commands["SEL"] = Select;
        }

        #region Profile and test

        /// <summary>
        /// "ZON n PARAM [value]" sets or reads a parameter of zone n (0 to 5), as the profile sets
        /// them (ACTIVE, NAME, ID, OD, MAXDIRTDIAM ...).
        /// </summary>
        string Zone(string argument)
        {
            var words = (argument ?? "").Split(Space, 3, StringSplitOptions.RemoveEmptyEntries);
            int zone;
            if (words.Length < 2 || !int.TryParse(words[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out zone) || zone < 0 || zone >= ZoneCount)
                return "??ZON??";
            string name = words[1].ToUpperInvariant(), value;
            Dictionary<string, string> values;
            if (!_zones.TryGetValue(zone, out values))
                _zones[zone] = values = new Dictionary<string, string>();
            if (words.Length > 2)
                values[name] = words[2].Trim();
            return values.TryGetValue(name, out value) ? "ZON " + zone + " " + name + " = " + value : "??ZON??";
        }

        string ZoneText(int zone, string name)
        {
            string value;
            return _zones[zone].TryGetValue(name, out value) ? value : string.Empty;
        }

        /// <summary>
        /// A zone's limit; a limit not set, or "inf", is the given one.
        /// </summary>
        double ZoneLimit(int zone, string name, double otherwise)
        {
            double value;
            return double.TryParse(ZoneText(zone, name), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : otherwise;
        }

        IEnumerable<int> ActiveZones
        {
            get { return _zones.Keys.Where(z => ZoneText(z, "ACTIVE").ToUpperInvariant() == "ON"); }
        }

        /// <summary>
        /// A test, asked for or by the button. Refused (its code as the answer) while pass/fail is
        /// not enabled; else it says it started and runs on: a face too far off focus gives
        /// Focus_Too_Low, else a still and a feature map at each magnification, the report and
        /// Success.
        /// </summary>
        string Test()
        {
            if (!_enabledFeatures.Contains("PASSFAIL"))
                return "TST = " + (int)TestErrorCode.Pass_Fail_Disabled;
            SendText("TST = STARTED");
            Later(() =>
            {
                if (Math.Abs(FocusOffset) > FocusTolerance)
                {
                    SendText("TST = " + (int)TestErrorCode.Focus_Too_Low);
                    return;
                }
                var findings = Findings();
                foreach (bool high in new[] { false, true })
                {
                    byte[] still = Frame(true, high);
                    _cameraBuffers[high] = still;
                    SendFrame(SCFMessageTypes.StillImageFrame, still);
                    SendFrame(SCFMessageTypes.FeatureMap, FeatureMap(high, findings));
                }
                SendFrame(SCFMessageTypes.InspectionReport, Encoding.UTF8.GetBytes(Report(findings)));
                SendText("TST = " + (int)TestErrorCode.Success);
            });
            return null;
        }

        /// <summary>
        /// Runs the rest of a command under the lock on a thread of its own after a while, as the
        /// device goes on answering meanwhile.
        /// </summary>
        void Later(Action action)
        {
            new Thread(() =>
            {
                Thread.Sleep(RunTime);
                lock (_lock) action();
            }) { IsBackground = true, Name = "SimulatedScfDevice run " + SerialNumber }.Start();
        }

        /// <summary>
        /// The particles a test finds: those in an active zone (between its inner and outer
        /// diameters) not smaller than its MINDIRTDIAM, failing when larger than its MAXDIRTDIAM;
        /// those outside every zone only while INSPECTOUTSIDEZONES is ON.
        /// </summary>
        List<Finding> Findings()
        {
            var findings = new List<Finding>();
            foreach (var particle in _particles)
            {
                double d = 2 * Math.Sqrt(particle.X * particle.X + particle.Y * particle.Y);
                int zone = ActiveZones.Where(z => d >= ZoneLimit(z, "ID", 0) && d < ZoneLimit(z, "OD", 0)).DefaultIfEmpty(-1).First();
                if (zone < 0 ? Setting("INSPECTOUTSIDEZONES") == "ON" : particle.Diameter >= ZoneLimit(zone, "MINDIRTDIAM", 0))
                    findings.Add(new Finding { Particle = particle, Zone = zone, Fails = zone >= 0 && particle.Diameter > ZoneLimit(zone, "MAXDIRTDIAM", double.PositiveInfinity) });
            }
            return findings;
        }

        /// <summary>
        /// A zone fails with a particle too large or more particles than its MAXNUMDIRT.
        /// </summary>
        bool ZoneFails(int zone, List<Finding> findings)
        {
            return findings.Any(f => f.Zone == zone && f.Fails) || findings.Count(f => f.Zone == zone) > ZoneLimit(zone, "MAXNUMDIRT", double.PositiveInfinity);
        }

        /// <summary>
        /// The report: the result, the profile's fiber, each active zone with its limits, result
        /// and particles, and the particles outside the zones while they are inspected.
        /// </summary>
        string Report(List<Finding> findings)
        {
            Func<Finding, XElement> defect = f => new XElement("Defect", new XAttribute("X", f.Particle.X), new XAttribute("Y", f.Particle.Y),
                new XAttribute("Diameter", f.Particle.Diameter), new XAttribute("Result", f.Fails ? "Fail" : "Pass"));
            var zones = ActiveZones.Select(z => new XElement("Zone", new XAttribute("Index", z), new XAttribute("Name", ZoneText(z, "NAME").Trim('"')),
                new XAttribute("ID", ZoneText(z, "ID")), new XAttribute("OD", ZoneText(z, "OD")),
                new XAttribute("MaxDirtDiameter", ZoneText(z, "MAXDIRTDIAM")), new XAttribute("MaxDirtCount", ZoneText(z, "MAXNUMDIRT")),
                new XAttribute("Result", ZoneFails(z, findings) ? "Fail" : "Pass"), findings.Where(f => f.Zone == z).Select(defect))).ToList();
            return new XElement("InspectionReport",
                new XAttribute("Result", ActiveZones.Any(z => ZoneFails(z, findings)) ? "Fail" : "Pass"),
                new XAttribute("FiberKind", Setting("FIBERKIND")), new XAttribute("CladdingDiameter", Setting("CLADDINGDIAM")),
                new XAttribute("CoreDiameter", Setting("COREDIAM")), zones,
                Setting("INSPECTOUTSIDEZONES") == "ON" ? new XElement("OutsideZones", findings.Where(f => f.Zone < 0).Select(defect)) : null).ToString();
        }

        /// <summary>
        /// The feature map of the still at a magnification: the still's header (pixel form 0xA2),
        /// then runs of two-byte pixels as pixel and count, each two bytes: a pixel is 0 where
        /// nothing was found, else 1 (a particle within its zone's limits) or 2 (too large) and
        /// the zone's number from 1 (0 outside the zones).
        /// </summary>
        byte[] FeatureMap(bool high, List<Finding> findings)
        {
            double viewX, viewY, scale = Scale(SensorWidth, high);
            View(true, out viewX, out viewY);
            double umPerPixel = SensorNmPerPixel / 1000.0 / scale;
            var header = new byte[14];
            header[1] = RunLengthForm;
            PutShort(header, 2, SensorWidth);
            PutShort(header, 4, SensorHeight);
            PutShort(header, 8, (int)(SensorNmPerPixel / scale));
            var map = new List<byte>(header);
            int run = 0, last = 0;
            for (int i = 0; i <= SensorWidth * SensorHeight; i++)
            {
                int pixel = -1;
                if (i < SensorWidth * SensorHeight)
                {
                    double x = (viewX + (i % SensorWidth + 0.5 - SensorWidth / 2.0) / scale - _fiberX) * SensorNmPerPixel / 1000;
                    double y = (viewY + (i / SensorWidth + 0.5 - SensorHeight / 2.0) / scale - _fiberY) * SensorNmPerPixel / 1000;
                    var found = findings.FirstOrDefault(f => Math.Sqrt(Math.Pow(x - f.Particle.X, 2) + Math.Pow(y - f.Particle.Y, 2)) <= Math.Max(f.Particle.Diameter / 2, umPerPixel * 0.71));
                    pixel = found == null ? 0 : (found.Fails ? 2 : 1) | (found.Zone + 1) << 8;
                }
                if (run > 0 && (pixel != last || run == 0xFFFF))
                {
                    map.AddRange(new[] { (byte)last, (byte)(last >> 8), (byte)run, (byte)(run >> 8) });
                    run = 0;
                }
                last = pixel;
                run++;
            }
            return map.ToArray();
        }

        /// <summary>
        /// Particles show dark in the camera's pictures (x and y in sensor pixels from the
        /// fiber's centre).
        /// </summary>
        partial void DrawParticles(double x, double y, ref double level)
        {
            foreach (var particle in _particles)
                if (Math.Sqrt(Math.Pow(x * SensorNmPerPixel / 1000 - particle.X, 2) + Math.Pow(y * SensorNmPerPixel / 1000 - particle.Y, 2)) <= particle.Diameter / 2)
                    level /= 4;
        }

        #endregion

        #region Focus

        /// <summary>
        /// Auto-focus: it says it started, then moves the motor to best focus. It fails with the
        /// motor off (NoPower) or with best focus beyond the motor's travel (where it stops).
        /// </summary>
        string AutoFocus(bool onInsert)
        {
            SendText("AUTOFOCUS = STARTED");
            Later(() =>
            {
                var result = !_motorEnabled ? AutoFocusResultCode.NoPower
                    : MoveFocus(-(int)Math.Round(FocusOffset / MicronsPerStep)) ? AutoFocusResultCode.Success : AutoFocusResultCode.Out_Of_Bounds_Travel;
                _autoFocusCount++;
                SendText("AUTOFOCUS = " + (int)result);
                if (onInsert && Setting("NOTIFYAFONINSERT") == "ON")
                    SendText("AFONINSERTOCCURED = " + (int)result);
                if (result == AutoFocusResultCode.Success && Setting("TESTONAUTOFOCUS") == "ON")
                    PressTestButton();
            });
            return null;
        }

        /// <summary>
        /// Moves the focus motor by the steps, stopping at the ends of its travel; false when it
        /// stopped short.
        /// </summary>
        bool MoveFocus(int steps)
        {
            int target = Math.Max(0, Math.Min(MotorTravel, _motorPosition + steps));
            bool whole = target == _motorPosition + steps;
            FocusOffset += (target - _motorPosition) * MicronsPerStep;
            _motorSteps += Math.Abs(target - _motorPosition);
            _motorPosition = target;
            return whole;
        }

        /// <summary>
        /// The motor's calibration: it homes the motor and steps out to best focus, and tells the
        /// exposure it focused at, the least contrast it takes (half the face's contrast there)
        /// and best focus in steps from home.
        /// </summary>
        string CalibrateFocus()
        {
            if (!_motorEnabled)
                return "AUTOFOCUS CALIBRATE = " + (int)AutoFocusResultCode.NoPower;
            int best = _motorPosition - (int)Math.Round(FocusOffset / MicronsPerStep);
            MoveFocus(-_motorPosition);
            if (!MoveFocus(best))
                return "AUTOFOCUS CALIBRATE = " + (int)AutoFocusResultCode.Out_Of_Bounds_Travel;
            double exposure = Number("LOWMAGEXPLIVE", 0);
            SendText(string.Format(CultureInfo.InvariantCulture, "AUTOFOCUS EXP = {0}", exposure));
            SendText(string.Format(CultureInfo.InvariantCulture, "AUTOFOCUS MINCONTRAST = {0:f1}", 0.3 * 255 * exposure / FullScaleExposure / 2));
            SendText("AUTOFOCUS OFFSET = " + best);
            return "AUTOFOCUS CALIBRATE = 0";
        }

        /// <summary>
        /// FOCUSMOTOR ENABLE, DISABLE and MOVEREL n. Moves are queued and made one after another,
        /// each telling the motor's position when done; a disabled motor does not move.
        /// </summary>
        string FocusMotor(string argument)
        {
            var words = (argument ?? "").ToUpperInvariant().Split(Space, StringSplitOptions.RemoveEmptyEntries);
            int steps;
            if (words.Length == 1 && (words[0] == "ENABLE" || words[0] == "DISABLE"))
            {
                _motorEnabled = words[0] == "ENABLE";
                return "FOCUSMOTOR " + words[0] + " = 1";
            }
            if (words.Length != 2 || words[0] != "MOVEREL" || !int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out steps))
                return "??FOCUSMOTOR??";
            _focusMoves.Enqueue(steps);
            MostFocusMovesQueued = Math.Max(MostFocusMovesQueued, _focusMoves.Count);
            if (_focusMoves.Count == 1)
                new Thread(() =>
                {
                    while (true)
                    {
                        Thread.Sleep(MoveTime);
                        lock (_lock)
                        {
                            int move = _focusMoves.Peek();
                            if (_motorEnabled) MoveFocus(move);
                            SendText("FOCUSMOTOR MOVEREL = " + _motorPosition);
                            _focusMoves.Dequeue();
                            if (_focusMoves.Count == 0) return;
                        }
                    }
                }) { IsBackground = true, Name = "SimulatedScfDevice focus motor " + SerialNumber }.Start();
            return null;
        }

        #endregion

        #region Calibrations

        /// <summary>
        /// CAL lists every slot's parameters ("CAL n PARAM = value"; a slot never written only as
        /// inactive); "CAL n PARAM [value]" sets or reads one. The calibration in use cannot be
        /// made inactive: it answers that it stays ON.
        /// </summary>
        string Calibration(string argument)
        {
            var words = (argument ?? "").Split(Space, 3, StringSplitOptions.RemoveEmptyEntries);
            int slot;
            if (words.Length == 0)
            {
                for (int i = 0; i < CalibrationSlots; i++)
                    foreach (var parameter in _calibrations.ContainsKey(i) ? _calibrations[i] : new Dictionary<string, string> { { "ACTIVE", "OFF" } })
                        SendText("CAL " + i + " " + parameter.Key + " = " + parameter.Value);
                return null;
            }
            if (words.Length < 2 || !int.TryParse(words[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out slot) || slot < 0 || slot >= CalibrationSlots)
                return "??CAL??";
            string name = words[1].ToUpperInvariant(), value;
            Dictionary<string, string> calibration;
            if (!_calibrations.TryGetValue(slot, out calibration))
                _calibrations[slot] = calibration = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "ACTIVE", "OFF" } };
            if (words.Length > 2 && !(name == "ACTIVE" && slot == _selectedCalibration))
                calibration[name] = words[2].Trim();
            return calibration.TryGetValue(name, out value) ? "CAL " + slot + " " + name + " = " + value : "??CAL??";
        }

        /// <summary>
        /// SEL [n]: selects an active calibration, whose scale and exposures the camera then
        /// takes; an inactive one is not selected. Answers the calibration in use.
        /// </summary>
        string Select(string argument)
        {
            int slot;
            Dictionary<string, string> calibration;
            if (argument != null && int.TryParse(argument, NumberStyles.Integer, CultureInfo.InvariantCulture, out slot)
                && _calibrations.TryGetValue(slot, out calibration) && calibration["ACTIVE"].ToUpperInvariant() == "ON")
            {
                _selectedCalibration = slot;
                foreach (var parameter in calibration.Where(p => p.Key.ToUpperInvariant().Contains("MAGEXP") || p.Key.ToUpperInvariant() == "UMPERPIXEL"))
                    _settings[parameter.Key] = parameter.Value;
            }
            return "SEL = " + _selectedCalibration;
        }

        #endregion
    }
}
