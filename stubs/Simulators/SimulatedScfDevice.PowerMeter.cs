// Stand-in for an SCF device, continued: the optical power meter of a handset (built into an
// OLP-82 or OLP-82P, plugged into another handset or a microscope's main board). It keeps the
// light put on its input, the wavelength selected, auto-wavelength, its threshold, its stored
// wavelengths with their reference and limits, its type and calibration expiry date, and the
// readings the handset has stored. Every reading and answer is computed from this state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using EVTARA.FIT.Devices;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.SmartClassFiber;

namespace Simulators
{
    public partial class SimulatedScfDevice
    {
        #region Power meter state

        /// <summary>
        /// One stored wavelength of the meter and the values kept with it.
        /// </summary>
        sealed class OpmWavelength
        {
            public bool Enabled = true;
            public string LowUnit = "dB";
            public readonly Dictionary<string, double> Values = new Dictionary<string, double>
            {
                { "REFERENCE", 0 }, { "LOW", double.NaN }, { "HIGH", double.NaN }, { "WARNING", double.NaN },
            };

            public double Reference
            {
                get { return Values["REFERENCE"]; }
                set { Values["REFERENCE"] = value; }
            }
        }

        const double NoiseFloor = -70;
        readonly SortedDictionary<int, OpmWavelength> _opmWavelengths = new SortedDictionary<int, OpmWavelength>();
        readonly List<string> _opmRecords = new List<string>();
        readonly Dictionary<int, double> _opmWavelengthCalibration = new Dictionary<int, double>();
        readonly List<double> _opmUpperCalibration = new List<double>();
        int? _lightWavelength;
        double _lightPower;
        int _lightFrequency, _opmWavelength = 1310;
        bool _opmAutoWave;
        double _opmThreshold = -50;
        string _opmType;

        // The date its power meter's calibration runs out.
        readonly DateTime _opmCalibrationDue = new DateTime(2027, 6, 30);

        /// <summary>
        /// Puts light of the given power (dBm), wavelength and modulation (0 for none) on the
        /// meter's input, in place of any light before.
        /// </summary>
        public void SetOpmInput(int wavelength, double dBm, int frequencyHz = 0)
        {
            lock (_lock)
            {
                _lightWavelength = wavelength;
                _lightPower = dBm;
                _lightFrequency = frequencyHz;
            }
        }

        /// <summary>
        /// The handset stores the meter's present reading, as its user does: with the time on its
        /// clock, the wavelength's reference and low limit, and the handset's model and serial
        /// number.
        /// </summary>
        public void StoreOpmReading()
        {
            lock (_lock)
            {
                DateTime now = Clock;
                int wavelength = OpmWavelengthRead();
                var stored = _opmWavelengths[wavelength];
                _opmRecords.Add(string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMdd},{0:HH:mm:ss},{1:0.00},dBm,{2:0.00},{3:0.00},{4},{5},{6},{7}",
                    now, OpmPower(wavelength), stored.Reference, stored.Values["LOW"], wavelength, _lightFrequency, Model, SerialNumber));
            }
        }

        #endregion

        partial void AddPowerMeterCommands()
        {
            if (!_isHandsetBoard)
                return;
            var type = SCFUtils.GetDeviceType(Model);
            // The OLP models carry their meter inside.
            _opmConnected = type == SCFDeviceType.OLP_82 || type == SCFDeviceType.OLP_82P;
            _opmType = _opmConnected ? "STD" : "NONE";
            foreach (int wavelength in new[] { 850, 1300, 1310, 1550 })
                _opmWavelengths[wavelength] = new OpmWavelength();

            _commands["OPMREAD"] = argument => _opmConnected ? "OPMREAD = " + OpmReading() : "??OPMREAD??";
            _commands["OPMFUNC"] = argument => _opmConnected ? OpmFunction(argument) : "??OPMFUNC??";
            _commands["OPMWAV"] = argument => _opmConnected ? OpmWave(argument) : "??OPMWAV??";
            _commands["OPMTYPE"] = argument =>
            {
                // NONE, STD or HIGHPOWER.
                string value = (argument ?? _opmType).ToUpperInvariant();
                if (!new[] { "NONE", "STD", "HIGHPOWER" }.Contains(value))
                    return "??OPMTYPE??";
                return "OPMTYPE = " + (_opmType = value);
            };
            _commands["OPMCAL"] = argument => _opmConnected ? OpmCalibration(argument) : "??OPMCAL??";
            _commands["OPMSTORE"] = OpmStore;
        }

        #region Calibration

        /// <summary>
        /// OPMCAL: its calibration expiry date, and the factory calibration steps: a resistor's
        /// value is answered back, a wavelength's is kept and answered back, each point of the
        /// upper range is numbered, and FINISH ends a calibration with the count of values it holds.
        /// </summary>
        string OpmCalibration(string argument)
        {
            var words = (argument ?? "").ToUpperInvariant().Split(Space, StringSplitOptions.RemoveEmptyEntries);
            string step = words.Length > 0 ? words[0] : "";
            if (step == "EXP_DATE")
                return "OPMCAL EXP_DATE = " + _opmCalibrationDue.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (words.Length == 2 && words[1] == "FINISH" && (step == "UPPER" || step == "WAVELENGTH"))
                return "OPMCAL " + step + " FINISH = " + (step == "UPPER" ? _opmUpperCalibration.Count : _opmWavelengthCalibration.Count);
            if (words.Length == 2 && step == "UPPER")
            {
                _opmUpperCalibration.Add(MiscUtils.TryParseDouble(words[1], 0));
                return "OPMCAL UPPER = " + (_opmUpperCalibration.Count - 1);
            }
            if (words.Length == 3 && (step == "RESISTOR" || step == "WAVELENGTH"))
            {
                int index = MiscUtils.TryParseInt(words[1], 0);
                double value = MiscUtils.TryParseDouble(words[2], 0);
                if (step == "WAVELENGTH") _opmWavelengthCalibration[index] = value;
                return string.Format(CultureInfo.InvariantCulture, "OPMCAL {0} = {1} {2:f4}", step, index, value);
            }
            return "??OPMCAL??";
        }

        #endregion

        #region Readings

        /// <summary>
        /// The wavelength it reads at: the selected one, or in auto-wavelength mode the one of
        /// the light on its input (which then becomes the selected one).
        /// </summary>
        int OpmWavelengthRead()
        {
            if (_opmAutoWave && _lightWavelength != null && _opmWavelengths.ContainsKey(_lightWavelength.Value))
                _opmWavelength = _lightWavelength.Value;
            return _opmWavelength;
        }

        /// <summary>
        /// The power it sees at a wavelength: the light's, if the light is of that wavelength,
        /// else its noise floor.
        /// </summary>
        double OpmPower(int wavelength)
        {
            return _lightWavelength == wavelength ? Math.Max(_lightPower, NoiseFloor) : NoiseFloor;
        }

        /// <summary>
        /// A reading in the OPMREAD fields the host parses, '|' between them: power (dBm),
        /// modulation frequency, range resistor (a lower one for more light), wavelength, the
        /// minutes it has been on (a field the host skips), auto-wavelength ON/OFF, and the
        /// wavelength's reference (dBm).
        /// </summary>
        string OpmReading()
        {
            int wavelength = OpmWavelengthRead();
            double power = OpmPower(wavelength);
            int resistor = Math.Max(0, Math.Min(7, (int)((10 - power) / 10)));
            return string.Format(CultureInfo.InvariantCulture, "{0:0.00}|{1}|{2}|{3}|{4}|{5}|{6:0.00}", power,
                _lightWavelength == wavelength ? _lightFrequency : 0, resistor, wavelength,
                (int)_poweredOn.Elapsed.TotalMinutes, _opmAutoWave ? "ON" : "OFF", _opmWavelengths[wavelength].Reference);
        }

        #endregion

        #region Functions and wavelengths

        /// <summary>
        /// OPMFUNC AUTOWAVE [ON|OFF], THRESHOLD [dBm], WAVESEL [nm] (a stored wavelength),
        /// NUMWAVELENGTHS, SETREF (the power now seen becomes the selected wavelength's
        /// reference), ADDWAVE nm and DELWAVE nm (answering the wavelength, or -1 when refused).
        /// </summary>
        string OpmFunction(string argument)
        {
            var words = (argument ?? "").Split(Space, StringSplitOptions.RemoveEmptyEntries);
            string function = words.Length > 0 ? words[0].ToUpperInvariant() : "";
            string value = words.Length > 1 ? words[1] : null;
            int wavelength;
            int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out wavelength);
            string answer;
            switch (function)
            {
                case "AUTOWAVE":
                    if (value != null) _opmAutoWave = value.ToUpperInvariant() == "ON";
                    answer = _opmAutoWave ? "ON" : "OFF";
                    break;
                case "THRESHOLD":
                    double threshold;
                    if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out threshold))
                        _opmThreshold = threshold;
                    answer = _opmThreshold.ToString("0.00", CultureInfo.InvariantCulture);
                    break;
                case "WAVESEL":
                    if (_opmWavelengths.ContainsKey(wavelength)) _opmWavelength = wavelength;
                    answer = OpmWavelengthRead().ToString(CultureInfo.InvariantCulture);
                    break;
                case "NUMWAVELENGTHS":
                    answer = _opmWavelengths.Count.ToString(CultureInfo.InvariantCulture);
                    break;
                case "SETREF":
                    int selected = OpmWavelengthRead();
                    _opmWavelengths[selected].Reference = OpmPower(selected);
                    answer = _opmWavelengths[selected].Reference.ToString("0.00", CultureInfo.InvariantCulture);
                    break;
                case "ADDWAVE":
                    bool added = wavelength > 0 && !_opmWavelengths.ContainsKey(wavelength) && _opmWavelengths.Count < 100;
                    if (added) _opmWavelengths[wavelength] = new OpmWavelength();
                    answer = added ? value : "-1";
                    break;
                case "DELWAVE":
                    // The selected wavelength stays; the last one stays too.
                    bool deleted = wavelength != _opmWavelength && _opmWavelengths.Count > 1 && _opmWavelengths.Remove(wavelength);
                    answer = deleted ? value : "-1";
                    break;
                default:
                    return "??OPMFUNC??";
            }
            return "OPMFUNC " + function + " = " + answer;
        }

        /// <summary>
        /// OPMWAV lists each stored wavelength's values (ENABLE, REFERENCE, LOW, HIGH, WARNING)
        /// and ends the list with WAVLENGTH_LOAD_COMPLETE; "OPMWAV nm FIELD [value]" reads or sets
        /// one value of a stored wavelength.
        /// </summary>
        string OpmWave(string argument)
        {
            var words = (argument ?? "").Split(Space, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                foreach (var stored in _opmWavelengths)
                    foreach (string field in new[] { "ENABLE", "REFERENCE", "LOW", "HIGH", "WARNING" })
                        SendText("OPMWAV " + stored.Key + " " + field + " = " + OpmWaveValue(stored.Value, field, null));
                return "ECH = WAVLENGTH_LOAD_COMPLETE";
            }
            int wavelength;
            OpmWavelength wave;
            if (words.Length < 2 || !int.TryParse(words[0], out wavelength) || !_opmWavelengths.TryGetValue(wavelength, out wave))
                return "??OPMWAV??";
            string value = OpmWaveValue(wave, words[1].ToUpperInvariant(), words.Length > 2 ? words[2] : null);
            return value == null ? "??OPMWAV??" : "OPMWAV " + wavelength + " " + words[1].ToUpperInvariant() + " = " + value;
        }

        /// <summary>
        /// Sets one value of a stored wavelength when a new value is given (a number, or ON/OFF
        /// for ENABLE), and answers its value; null for a field it does not have.
        /// </summary>
        static string OpmWaveValue(OpmWavelength wave, string field, string value)
        {
            double number;
            switch (field)
            {
                case "ENABLE":
                    if (value != null) wave.Enabled = value.ToUpperInvariant() == "ON";
                    return wave.Enabled ? "ON" : "OFF";
                case "LOW_UNIT":
                    if (value != null) wave.LowUnit = value;
                    return wave.LowUnit;
            }
            if (!wave.Values.ContainsKey(field))
                return null;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                wave.Values[field] = number;
            return wave.Values[field].ToString("0.00", CultureInfo.InvariantCulture);
        }

        #endregion

        #region Stored readings

        /// <summary>
        /// OPMSTORE GET sends the readings the handset has stored in the power meter data frame:
        /// its version (2), the longest record's length and the record count (16 bits each, low
        /// byte first), then a header line and one line per record. OPMSTORE DEL deletes them.
        /// </summary>
        string OpmStore(string argument)
        {
            switch ((argument ?? "").Trim().ToUpperInvariant())
            {
                case "GET":
                    var text = Encoding.UTF8.GetBytes("Date,Time,Power,Units,Ref(dBm),Limit,Wavelength(nm),Frequency(Hz),Model,DevID\r\n"
                        + string.Concat(_opmRecords.Select(r => r + "\r\n")));
                    int longest = _opmRecords.Select(r => r.Length).DefaultIfEmpty(0).Max();
                    var header = new byte[] { 2, 0, (byte)longest, (byte)(longest >> 8), (byte)_opmRecords.Count, (byte)(_opmRecords.Count >> 8) };
                    SendFrame(SCFMessageTypes.PowerMeterData, header.Concat(text).ToArray());
                    return null;
                case "DEL":
                    _opmRecords.Clear();
                    return "OPMSTORE DEL = ON";
            }
            return "??OPMSTORE??";
        }

        #endregion
    }
}
