/*
 * Declares a catalog of device message identifiers. Each identifier is created by
 * MessageType.Define with the payload type or types the message carries. A static constructor
 * reflects over those fields to build name lookups in both directions. The file also defines
 * payload classes for some of these messages. The most involved is StoredOPMData, which turns
 * comma-separated text rows into OPMRecord objects. It uses a header row, starting with "Date", to
 * map column names to positions, so that header must arrive before the data rows that depend on
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVTARA.FIT.Devices;
using EVTARA.FIT.DotNetCommons;
using System.Globalization;

namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// Each public static MessageType field below gets its own field name as its key in NamesMap
    /// and ReverseNamesMap, so renaming a field changes the name that lookups return and accept.
    /// </summary>
    [Obsolete("Use SCFMessageTypes.")]
    public class SmartFiberMessageTypes
    {
        /// <summary>
        /// The Echo…Complete group pairs each completion message with the result type it delivers,
        /// such as a map of calibrations keyed by int for EchoLoadCalibrationsComplete.
        /// </summary>
        public static readonly MessageType EchoLoadProfileMapComplete = MessageType.Define<Dictionary<string, string>>();
        public static readonly MessageType EchoLoadCalibrationsComplete = MessageType.Define<Dictionary<int, StoredCalibration>>();
        public static readonly MessageType EchoSaveCalibrationComplete = MessageType.Define<bool>();
        public static readonly MessageType EchoLoadWavelengthsComplete = MessageType.Define<List<int>>();
        public static readonly MessageType EchoLoadImportFileComplete = MessageType.Define<ImportedImagePackage>();
        public static readonly MessageType EchoSyncDateTimeComplete = MessageType.Define<DateTime>();

        public static readonly MessageType Echo = MessageType.Define<string>();

        public static readonly MessageType LoadOPMData = MessageType.Define<StoredOPMData>();
        public static readonly MessageType DeleteOPMData = MessageType.Define<bool>();

        public static readonly MessageType ImportCount = MessageType.Define<ImageStoreInfo>();
        public static readonly MessageType ImportDirectory = MessageType.Define<SmartFiberFile>();
        public static readonly MessageType ImportGet = MessageType.Define<ImportedImagePackage>();
        public static readonly MessageType ImportDelete = MessageType.Define<SmartFiberFileStatus>();
        public static readonly MessageType ImportGroupDirectory = MessageType.Define<SmartFiberFile>();

        /// <summary>
        /// Define with no type argument declares a message with no payload type, unlike the typed
        /// declarations around it.
        /// </summary>
        public static readonly MessageType ProfilesMap = MessageType.Define();
        public static readonly MessageType ProfileGet = MessageType.Define<SmartFiberFile>();
        public static readonly MessageType ProfileDelete = MessageType.Define<SmartFiberFile>();
        public static readonly MessageType ProfilePut = MessageType.Define<StoreFileStatus>();
        public static readonly MessageType ProfileCount = MessageType.Define<int>();

        public static readonly MessageType SerialNumber = MessageType.Define<string>();

        public static readonly MessageType Unlock = MessageType.Define();
        public static readonly MessageType UnlockChallenge = MessageType.Define<int>();
        public static readonly MessageType UnlockResponse = MessageType.Define<bool>();
        public static readonly MessageType UnlockState = MessageType.Define<bool>();

        public static readonly MessageType Calibrations = MessageType.Define();
        public static readonly MessageType SelectCalibration = MessageType.Define();
        public static readonly MessageType MarkCalibrationInactive = MessageType.Define();
        public static readonly MessageType UpdateCalibrationParameter = MessageType.Define<BoolOnOff>();

        public static readonly MessageType NTSCFiberKind = MessageType.Define<string>();
        public static readonly MessageType NTSCMicronsPerPixel = MessageType.Define<double>();
        public static readonly MessageType NTSCCladdingDiameter = MessageType.Define<double>();

        /// <summary>
        /// These two messages are declared with two payload types each: an UploadInfo plus either a
        /// request description or the raw bytes.
        /// </summary>
        public static readonly MessageType UploadRequest = MessageType.Define<UploadInfo, UploadRequestInfo>();
        public static readonly MessageType UploadPayload = MessageType.Define<UploadInfo, byte[]>();

        public static readonly MessageType FileGet = MessageType.Define<SmartFiberFile, string>();

        public static readonly MessageType HardwareAssembly = MessageType.Define<string>();
        public static readonly MessageType HardwareVersion = MessageType.Define<string>();
        public static readonly MessageType FirmwareVersion = MessageType.Define<Version>();

        public static readonly MessageType Reset = MessageType.Define();
        public static readonly MessageType ResetUSB = MessageType.Define<string>();
        public static readonly MessageType AdHocCommand = MessageType.Define<string>();
        public static readonly MessageType FlashFirmware = MessageType.Define<UploadInfo>();
        public static readonly MessageType TinyCommand = MessageType.Define<TinyInfo>();
        public static readonly MessageType USBAppState = MessageType.Define<USBAppState>();
        /// <summary>
        /// A field named DateTime does not break the Define&lt;DateTime&gt; calls in this class,
        /// because a type argument is looked up as a type name, which skips fields and so still
        /// resolves to System.DateTime.
        /// </summary>
        public static readonly MessageType DateTime = MessageType.Define<DateTime>();
        public static readonly MessageType SaveBitmaps = MessageType.Define<bool>();
        public static readonly MessageType SaveUpload = MessageType.Define<bool>();
        public static readonly MessageType SaveFonts = MessageType.Define<bool>();
        public static readonly MessageType SaveStrings = MessageType.Define<bool>();
        public static readonly MessageType SaveBootBin = MessageType.Define<bool>();

        public static readonly MessageType OPMType = MessageType.Define<OPMType>();

        public static readonly MessageType Label = MessageType.Define<string>();
        public static readonly MessageType DirectoryListing = MessageType.Define<List<string>>();
        public static readonly MessageType DeviceTime = MessageType.Define<int>();
        public static readonly MessageType LEDNormalize = MessageType.Define<LEDNormalizeResult>(); 

        public static readonly MessageType Memory = MessageType.Define<byte>();
        public static readonly MessageType Exp0Shutter = MessageType.Define<int>();
        public static readonly MessageType Exp1000Shutter = MessageType.Define<int>();
        public static readonly MessageType Status = MessageType.Define();
        public static readonly MessageType Update = MessageType.Define<bool>();
        public static readonly MessageType Language = MessageType.Define<string>();


        public static readonly MessageType CreateDirectory = MessageType.Define<bool>();
        public static readonly MessageType DeleteFileDir = MessageType.Define<bool>();

        public static readonly MessageType PassFailEnabled = MessageType.Define<bool>();
        public static readonly MessageType USBVideoEnabled = MessageType.Define<bool>();
        public static readonly MessageType FCMobileEnabled = MessageType.Define<bool>();

        public static readonly MessageType EnablePassFail = MessageType.Define<bool, string>();
        public static readonly MessageType EnableFCMobile = MessageType.Define<bool, string>();
        public static readonly MessageType EnableUSBVideo = MessageType.Define<bool, string>();

        public static readonly MessageType SaveCameraBuffer = MessageType.Define<SmartFiberFile>();
        public static readonly MessageType OPMCalExpDate = MessageType.Define<DateTime>();
        public static readonly MessageType HSFailure = MessageType.Define<bool>();
        public static readonly MessageType ResetCount = MessageType.Define<int>();

        //For image display and live video

        public static readonly MessageType FiberCenter = MessageType.Define<FiberCenter>();  // in pixels...
        public static readonly MessageType Capture = MessageType.Define();
        public static readonly MessageType Exposure = MessageType.Define<double>();
        public static readonly MessageType HighExposure = MessageType.Define<double>();
        public static readonly MessageType Magnification = MessageType.Define<ZoomLevel>();
        public static readonly MessageType Model = MessageType.Define<string>();
        public static readonly MessageType Video = MessageType.Define<bool>();
        public static readonly MessageType UpdateInProgress = MessageType.Define<bool>();
        public static readonly MessageType AdvancedFocus = MessageType.Define<bool>();
        public static readonly MessageType FiberTracking = MessageType.Define<FiberTracking>();
        public static readonly MessageType LiveFrameSize = MessageType.Define<LiveVideoParameters>();
        public static readonly MessageType ForceUSBFS = MessageType.Define<bool>();
        public static readonly MessageType VideoFrame = MessageType.Define<VideoImage>();
        public static readonly MessageType EnhanceUSBContrast = MessageType.Define<ImageContrast>();
        public static readonly MessageType Speed = MessageType.Define<USBSpeed>();
        public static readonly MessageType FindCenterOnCapture = MessageType.Define<bool>();

        public static readonly MessageType SendFocus = MessageType.Define<bool>();

        public static readonly MessageType GreenThreshold = MessageType.Define<int>();
        public static readonly MessageType YellowThreshold = MessageType.Define<int>();
        public static readonly MessageType StillImageCaptureType = MessageType.Define<StillImageCaptureType>();

        public static readonly MessageType CaptureButtonMode = MessageType.Define<CaptureButtonMode>();
        public static readonly MessageType CaptureButtonPress = MessageType.Define<byte>();
        public static readonly MessageType MagButtonPress = MessageType.Define<byte>();
        public static readonly MessageType StillImageCapture = MessageType.Define<VideoImage>();

        //For connector *analysis*
        public static readonly MessageType PanX = MessageType.Define<int>();
        public static readonly MessageType PanY = MessageType.Define<int>();

        public static readonly MessageType UMPerPixel = MessageType.Define<double>();
        public static readonly MessageType FiberKind = MessageType.Define<string>();
        public static readonly MessageType CladdingDiameter = MessageType.Define<double>();

		/// <summary>
		/// Not a Throughfiber
		/// </summary>
        public static readonly MessageType CoreDiameter = MessageType.Define<double>();

        //ConnectorIvew
        public static readonly MessageType SupportsRepeatedCapture = MessageType.Define<bool>();

        //USB
        public static readonly MessageType USBConnectMode = MessageType.Define<USBConnectMode>();

        //InspectionIVew
        public static readonly MessageType InspectOutsideZones = MessageType.Define<bool>();
        public static readonly MessageType TestFiber = MessageType.Define();
        public static readonly MessageType TestError = MessageType.Define<int>();
        public static readonly MessageType ProfileSet = MessageType.Define<SCFInspectionProfile>();
        public static readonly MessageType FeatureMap = MessageType.Define<VideoImage>();

        public static readonly MessageType InspectionResult = MessageType.Define<string>();

        /// <summary>
        /// The payload is a nullable int, so a message of this type can carry "no value" as well as
        /// a number.
        /// </summary>
        public static readonly MessageType MinCentrationUM = MessageType.Define<int?>();

        //FCMobile

        public static readonly MessageType AutoFocus = MessageType.Define();

        public static readonly MessageType FocusMotorMoveRel = MessageType.Define<int>();
        public static readonly MessageType FocusMotorMoveComplete = MessageType.Define<int>();

        public static readonly MessageType AutoFocusOnInsertComplete = MessageType.Define<int>();

        public static readonly MessageType FocusMotorEnable = MessageType.Define();
        public static readonly MessageType FocusMotorDisable = MessageType.Define();
        public static readonly MessageType FocusMotorCalibrate = MessageType.Define<FocusMotorCalResult>();

        public static readonly MessageType AutoFocusOnInsert = MessageType.Define<bool>();
        public static readonly MessageType NotifyAFOnInsert = MessageType.Define<bool>();

        /// <summary>
        /// Both maps are filled once by the static constructor and are only read after that.
        /// </summary>
        private static Dictionary<MessageType, string> _namesMap = new Dictionary<MessageType, string>();
        private static Dictionary<string, MessageType> _reverseNamesMap = new Dictionary<string, MessageType>();

        static SmartFiberMessageTypes()
        {
            // GetFields() with no binding flags returns public fields only. The filter keeps just
            // the MessageType ones, so the two private maps are never included. If two fields held
            // the same MessageType object, the later field's name would overwrite the earlier one
            // in _namesMap.
            foreach (var field in typeof(SmartFiberMessageTypes).GetFields().Where(f => f.FieldType == typeof(MessageType)))
            {
                // The fields are static, so GetValue takes null for the instance. Static field
                // initializers run before this constructor body, so every value read here is
                // already assigned.
                var messageType = (MessageType)field.GetValue(null);
                _namesMap[messageType] = field.Name;
                _reverseNamesMap[field.Name] = messageType;
            }
        }

        /// <summary>
        /// Returns the shared dictionary itself rather than a copy, so any change a caller makes
        /// through IDictionary affects every other user of it.
        /// </summary>
        public static IDictionary<MessageType, string> NamesMap
        {
            get
            {
                return _namesMap;
            }
        }

        public static IDictionary<string, MessageType> ReverseNamesMap
        {
            get
            {
                return _reverseNamesMap;
            }
        }
    }
    
    //For message serialization
    public class LEDNormalizeResult
    {
        public bool Pass { get; set; }
        public int LowShutter { get; set; }
        public int HighShutter { get; set; }
        public double ColorOffest { get; set; }

        public override string ToString()
        {
            // The invariant culture keeps '.' as the decimal separator on every machine, so a
            // ColorOffest of 1.5 always prints as "Color Offset 1.5".
            return string.Format(CultureInfo.InvariantCulture, "Low Shutter {0} High Shutter {1} Color Offset {2}", LowShutter, HighShutter, ColorOffest);
        }
    }

    //Persisted
    public class FiberCenter
    {
        public double XCenter { get; set; }
        public double YCenter { get; set; }

        /// <summary>
        /// The parameterless constructor leaves both coordinates at 0.
        /// </summary>
        public FiberCenter()
        {
        }

        public FiberCenter(double x, double y)
        {
            XCenter = x;
            YCenter = y;
        }

        public override string ToString()
        {
            // Each coordinate is printed with two decimals and the text ends in a space, so (12.5,
            // 7) becomes "12.50 7.00 ".
            return string.Format(CultureInfo.InvariantCulture, "{0:f2} {1:f2} ", XCenter, YCenter);
        }
    }

    //Persisted
    public class StoredCalibration
    {
        /// <summary>
        /// A new calibration starts with the placeholder name and a Gain of -1. All other numeric
        /// settings start at 0, and Active starts false.
        /// </summary>
        public StoredCalibration()
        {
            Name = EMPTY_CAL_NAME;
            Gain = -1;  // this indicates not set
        }

        public const string EMPTY_CAL_NAME = "(No Name)";

        public int MemorySlot { get; set; }
        public bool Active { get; set; }
        public string Name { get; set; }
        public double UMPP { get; set; }
        public double LowMagExpLive { get; set; }
        public double LowMagExpStill { get; set; }
        public double HighMagExpLive { get; set; }
        public double HighMagExpStill { get; set; }
        public int SortIndex { get; set; }
        public int SupportedFibers { get; set; }
		public double MinFocus { get; set; }
		public double NominalFocus { get; set; }

        public bool DynamicMPP { get; set; }
        public int AutoFocusOffset { get; set; }
        public int Gain { get; set; }
    }
    //Persisted

    public class StoredOPMData
    {
        /// <summary>
        /// The starting Version is 1, and ParseRecords does nothing unless Version is 2. The setter
        /// is internal, so only code in the same assembly can switch it.
        /// </summary>
        public StoredOPMData()
        {
            Version = 1;
            NumRecords = 0;
            MaxRecordLen = 0;
        }

        public uint MaxRecordLen { get; internal set; }
        public uint NumRecords { get; internal set; }
        public uint Version { get; internal set; }

        /// <summary>
        /// This list is created once and exposed through Records, so its contents build up across
        /// ParseRecords calls and are never cleared here.
        /// </summary>
        private List<EVTARA.FIT.USBPowerMeter.OPMRecord> m_Records = new List<EVTARA.FIT.USBPowerMeter.OPMRecord>();

        /// <summary>
        /// Rows are handled in order. A row beginning with "Date" is a header and fills Fields with
        /// each column name mapped to its position. A row beginning with a digit is parsed as data.
        /// Empty rows and any other rows are skipped.
        /// </summary>
        public void ParseRecords(List<string> records)
        {
            if (Version == 2)
            {
                for (int c = 0; c < records.Count; c++)
                {
                    // Read the first record. If it begins with Date then I presume it's a header definition
                    if (records[c].StartsWith("Date"))
                    {
                        // parse the headers
                        string[] tokens = records[c].Split(new char[] { ',' });
                        int i = 0;
                        foreach (string token in tokens)
                        {
                            // Dictionary.Add throws ArgumentException on a repeated key. A header
                            // with two columns of the same name, or a second header row (Fields is
                            // never cleared), therefore stops the parse partway through.
                            Fields.Add(token, i++);
                        }
                    }
                    else if (records[c].Length > 0 && char.IsDigit(records[c][0]))
                    {
                        // ParseCSVData returns null when the row's column count differs from the
                        // header's, and that null is still added to Records. A data row that comes
                        // before any header always gives null, because Split returns at least one
                        // token while Fields is still empty.
                        Records.Add(ParseCSVData(records[c], Fields));
                    }
                }
            }
        }

        /// <summary>
		/// Parses simple "NAME=VALUE".
        /// </summary>
        /// <param name="curInfo"></param>
        private int ParseNameValue(string curInfo)
        {
            // Takes the text after the first '=' as an integer, so "Gain=12" yields 12. Text with
            // no '=', or a value that does not parse, falls back to 0, the default passed to
            // MiscUtils.TryParseInt.
            var result = 0;
            // Parse the current property. 
            // We are getting values in tokens delimited by ';'
            // where each tokens is a Name-Value pair where the 
            // Name and Value are separated by '='.
            int equalOffset = curInfo.IndexOf("=");
            if ((equalOffset >= 0) && (equalOffset < curInfo.Length))
            {
                result = MiscUtils.TryParseInt(
                        curInfo.Substring(equalOffset + 1),
                        0 /*default value*/);
            }
            return result;
        }

        /// <summary>
        /// Returns the live list, so callers see and can change the parsed records directly.
        /// </summary>
        public List<EVTARA.FIT.USBPowerMeter.OPMRecord> Records
        {
            get { return m_Records; }
        }

        /// <summary>
        /// Maps a column name from the header row to its zero-based index in each data row.
        /// </summary>
        private Dictionary<string, int> m_Fields = new Dictionary<string, int>();
        public Dictionary<string, int> Fields
        {
            get { return m_Fields; }
        }

        /// <summary>
        /// Builds one OPMRecord from a comma-separated row, using fieldInfo to find each named
        /// column. The row is used only when its token count exactly matches the number of header
        /// columns. Otherwise the method returns null.
        /// </summary>
        public static EVTARA.FIT.USBPowerMeter.OPMRecord ParseCSVData(string csvRecord, Dictionary<string, int> fieldInfo)
        {
            string[] tokens = csvRecord.Split(new char[] { ',' });
            if (tokens.Length == fieldInfo.Count)
            {
                double power = 0d;
                string units = string.Empty;
                int waveLength = 0;
                int freq = 0;
                // The reading time stays DateTime.MinValue unless both the date and time fields
                // are exactly 8 characters long.
                System.DateTime readingTime = DateTime.MinValue;

                string sdate = GetField(tokens, fieldInfo, "Date");
                string stime = GetField(tokens, fieldInfo, "Time");

                // The date is expected as eight digits in year, month, day order. It is split
                // 4/2/2 and joined with '/', then the time text is appended, so YYYYMMDD and
                // hh:mm:ss become "YYYY/MM/DD hh:mm:ss" before invariant-culture parsing.
                if ((sdate.Length == 8) && (stime.Length == 8))
                {
                    try
                    {
                        readingTime = Convert.ToDateTime(string.Format("{0}/{1}/{2} {3}",
                            sdate.Substring(0, 4),
                            sdate.Substring(4, 2),
                            sdate.Substring(6, 2),
                            stime),
                            CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        // If the date and time are the right length but do not parse, the current
                        // local time is used instead of MinValue.
                        readingTime = System.DateTime.Now;
                    }
                }
                // A missing or unparsable power value becomes 0.
                power = MiscUtils.TryParseDouble(GetField(tokens, fieldInfo, "Power"), 0);
                units = GetField(tokens, fieldInfo, "Units");
                // A missing or unparsable reference offset or limit becomes NaN rather than 0, so
                // "absent" stays distinct from a real 0 dBm value.
                double refOffset = MiscUtils.TryParseDouble(GetField(tokens, fieldInfo, "Ref(dBm)"), double.NaN);
                double limit = MiscUtils.TryParseDouble(GetField(tokens, fieldInfo, "Limit"), double.NaN);
                waveLength = MiscUtils.TryParseInt(GetField(tokens, fieldInfo, "Wavelength(nm)"), 0);
                string frequency = GetField(tokens, fieldInfo, "Frequency(Hz)");
                // "AUTO", matched case-insensitively, sets the auto-detect flag and leaves freq at
                // 0. Any other text is parsed as an integer frequency, with a default of 0.
                bool frequencyAutoDetect = string.Compare(frequency, "AUTO", true) == 0;
                if (!frequencyAutoDetect)
                {
                    freq = MiscUtils.TryParseInt(frequency, 0);
                }
                string model = GetField(tokens, fieldInfo, "Model");
                string deviceID = GetField(tokens, fieldInfo, "DevID");

                // Every record built here is tagged ReadingValueType.Unknown.
                return new EVTARA.FIT.USBPowerMeter.OPMRecord(readingTime, power, units,
                    refOffset, limit, waveLength, freq, frequencyAutoDetect, model, deviceID,
                    EVTARA.FIT.USBPowerMeter.ReadingValueType.Unknown);
            }
            return null;
        }

        /// <summary>
        /// Returns the token at the column index recorded for key. It returns an empty string when
        /// the header had no such column or the index is past the end of the row, and every caller
        /// treats that empty string as missing.
        /// </summary>
        static string GetField(string[] fields, Dictionary<string, int> fieldInfo, string key)
        {
            string result = string.Empty;
            if (fieldInfo.ContainsKey(key) && (fields.Length > fieldInfo[key]))
            {
                result = fields[fieldInfo[key]];
            }
            return result;
        }
    }
}
