/*
 * Declares the shared vocabulary for SmartClass Fiber handsets: enums for device states, results
 * and settings, and static classes of string keywords that form text commands and calibration,
 * zone, NTSC and power-meter keys. It also declares the interfaces and delegate that message
 * streams, device members and loggers implement. Nothing here holds state or logic. The string
 * classes are compile-time constants, so changing a value changes the text every caller builds
 * with it. Enums with explicit numbers keep those integers fixed; the rest number from zero in
 * declaration order, so inserting a member shifts every later value.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.Discovery;
using EVTARA.FIT.Devices;
using EVTARA.FIT.DotNetCommons;

namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// AppState and USBAppState hold the same three members in the same order, so each name has the
    /// same integer in both: OPM 0, PCM 1, NONE 2.
    /// </summary>
    public enum AppState { OPM, PCM, NONE };

    public enum AutoCalSupport { None, Sizing, Lighting, SizingAndLighting }

    public enum BatteryChargeState { NA, Charging, Discharging, Complete }

    public enum BatteryHealth { NA, Good, NoBatteryDetected, UnderTemp, OverTemp, UnspecificFailure }

    /// <summary>
    /// ON is declared first, so it is 0 and default(BoolOnOff) is ON, not OFF; an unassigned field
    /// of this type reads as ON.
    /// </summary>
    public enum BoolOnOff { ON, OFF }

  public enum OrcaConfiguration { EVTARA, ATT }

    /// <summary>
    /// Shares many member names with SCFDeviceType but not their integers: HD4i is 1 here and 5 in
    /// SCFDeviceType. Converting between the two by integer cast therefore lands on a different
    /// model, while a by-name conversion keeps them matched.
    /// </summary>
    public enum OrcaDeviceType {  Unknown,
                                  HD4i, HD4iP,
                                  OLP_82, OLP_82P,
                                  FVAi_2400, FVAi_2400_L, FVAi_2200, FVAi_2080,
                                  FVDi_2400, FVDi_2400_L, FVDi_2200, FVDi_2080,
                                  FiberChek,
                                  Sidewinder
    }

    /// <summary>
    /// Success is 0 and every failure code is negative, so value &lt; 0 separates failures from
    /// success; the explicit numbers keep each code stable if members are reordered.
    /// </summary>
    public enum TestErrorCode { Success=0, Image_Fail=-1,
                                Fiber_Not_Found=-2, Pass_Fail_Disabled=-3,
                                USB_Video_Disabled=-4,
                                Centration_Exceeded=-5,
                                Focus_Too_Low=-6,
                                AutoFocus_Failed=-7,
                                AF_Cal_Failed=-8,
                                Motor_Pwr_Err=-9,
                                Panning_Err=-10,
                                Y_Axis_Alignment_Err=-11,
                                AF_Cal_Low_Focus=-12,
                                AF_Mode_Toggle=-13,
                                User_Canceled_Inspection=-14
    }

    /// <summary>
    /// Same convention as TestErrorCode: 0 for success and a negative number for every other
    /// outcome, including the non-final InProgress (-5) and Cancelled_By_User (-11).
    /// </summary>
    public enum AutoFocusResultCode
    {
        Success = 0,
        NoFocus = -1,
        NoPower = -2,
        NoContrast = -3,
        Error = -4,
        InProgress = -5,
        Not_Initialized = -6,
        Failed_Cam_Init = -7,
        Failed_Cam_Exit = -8,
        Failed_FineRange = -9,
        Out_Of_Bounds_Travel = -10,
        Cancelled_By_User = -11
    }

    /// <summary>
    /// Never is 0, so default(AutoOffTime) means no automatic shutoff.
    /// </summary>
    public enum AutoOffTime
    {
        Never,
        OneMin,
        FiveMin,
        TenMin,
        ThirtyMin
    }

    /// <summary>
    /// Key strings for calibration node parameters; the constant names and the key text differ in
    /// places, so callers should use the constants instead of retyping the text.
    /// </summary>
    public static class CalParams
    {
        // CAL Node params

        public const string CaptureButtonMode = "CAPTUREBUTTONMODE";
        public const string UMPerPixel = "UMPERPIXEL";
        public const string LowMagExpLive = "LOWMAGEXPLIVE";
        public const string LowMagExpStill = "LOWMAGEXPSTILL";
        public const string HighMagExpLive = "HIGHMAGEXPLIVE";
        public const string HighMagExpStill = "HIGHMAGEXPSTILL";
        public const string CladdingDiam = "CLADDINGDIAM";
        public const string CoreDiam = "COREDIAM";
        public const string FiberKinds = "FIBERKINDS";
        public const string SupportedFibers = "SUPPORTEDFIBERS";
        public const string CladdingDirtSensitivity = "CLADDINGDIRTSENSITIVITY";
        /// <summary>
        /// CladdingChipSnesitivity keeps its spelling as the C# name, while its value is
        /// CLADDINGCHIPSENSITIVITY.
        /// </summary>
        public const string CladdingChipSnesitivity = "CLADDINGCHIPSENSITIVITY";
        public const string FerruleDirtSensitivity = "FERRULEDIRTSENSITIVITY";
        public const string Name = "NAME";
        public const string SortIndex = "SORTINDEX";
        public const string ScratchSensitivity = "SCRATCHSENSITIVITY";
        public const string FindScratches = "FINDSCRATCHES";
        public const string FindDarkScratches = "FINDDARKSCRATCHES";
        public const string MaximumScratches = "MAXIMUMSCRATCHES";
        public const string MinFocus = "MINFOCUS";
        public const string NominalFocus = "NOMINALFOCUS";
        public const string AutoSizeCal = "AUTOSIZECAL";
        /// <summary>
        /// The key text here is TIPAFOFFSET, which is not a form of the constant's own name.
        /// </summary>
        public const string AutoFocusOffset = "TIPAFOFFSET";
        public const string Gain = "GAIN";
    }

    /// <summary>
    /// This enum shares its name with the CalParams.CaptureButtonMode string constant but is a
    /// separate type; its members are pinned to 0, 1 and 2.
    /// </summary>
    public enum CaptureButtonMode { CAPTURE=0, TEST=1, NOOP=2 }
    
    public enum CmdPartsMatching { All, First }

    public enum ConnTestFiberState {Unknown, Pass, Fail, Error, Captured, NotFound, Ignored }

    /// <summary>
    /// Follows the TryParse pattern: the bool reports whether msg converted, and the result comes
    /// back through convertedValue, which C# requires the function to assign on every return path,
    /// failure included.
    /// </summary>
    public delegate bool ConversionFunc<T>(SCFStringMessage msg, out T convertedValue);

    public enum EnabledFlags { Enabled, Disabled }

    /// <summary>
    /// Success is 0, so default(FactoryResetResult) reads as Success.
    /// </summary>
    public enum FactoryResetResult { Success, BadBatteryHealth, BadBatteryLevel, IncompatibleHardware, Error }

    public enum FiberTracking { LIVE, CAPTURE, OFF }

    /// <summary>
    /// Two members denote success, FirmwareSuccess (0) and FirmwareSuccess_ManualReboot (14), so a
    /// comparison against FirmwareSuccess alone does not match the manual-reboot outcome; None is
    /// 8, not 0.
    /// </summary>
    public enum FirmwareResult
    {
        FirmwareSuccess = 0,
        UploadFailed = 1,
        CorruptFlash = 2,
        InvalidFirmware = 3,
        FirmwareNotFound = 4,
        FontFailure = 5,
        BitmapFailure = 6,
        StringsFailure = 7,
        None = 8,
        BootFileFailure = 9,
        ConnectionLost = 10,
        SaveFileFailure = 11,
        DeleteFileFailure = 12,
        Unknown = 13,
        FirmwareSuccess_ManualReboot = 14
    }

    /// <summary>
    /// Pairs the command text with its reply; CmdError and TimedOut are separate flags, so each can
    /// be checked on its own.
    /// </summary>
    public interface ICmdResponse
    {
        string Cmd { get; }
        string Response { get; }
        bool CmdError { get; }
        bool TimedOut { get; }
    }

    /// <summary>
    /// Because it extends IReceiveSCFStringMessage, every device member both names the command it
    /// handles and takes string messages through OnStringMsgReceived; CmdPartsMatchingMode picks
    /// All or First.
    /// </summary>
    public interface IFITDeviceMember : IReceiveSCFStringMessage
    {
        string Command { get; }
        CmdPartsMatching CmdPartsMatchingMode { get; }
    }

    public interface IOrcaHandsetDevHostDiscovery : IDiscovery<OrcaHandsetDevHost>
    {
        OrcaHandsetDevHost TryFindHandset(IDeviceInterface devInt);
    }

    public interface IReceiveSCFStringMessage
    {
        void OnStringMsgReceived(SCFStringMessage msg);
    }

    /// <summary>
    /// Combines sending, receiving, device info and detaching for SCFBinaryMessage traffic.
    /// LostHeartbeat uses CancelEventHandler, so a handler can set Cancel on the event args, while
    /// RegainedHeartbeat carries plain EventArgs.
    /// </summary>
    public interface ISCFBinaryMsgStream : IMessageStream<SCFBinaryMessage>, ISendMessage<SCFBinaryMessage>, IReceiveMessage<SCFBinaryMessage>, ISCFDeviceInfo, IDetachable
    {
        event EventHandler<ExceptionEventArgs> InputProcException;
        event EventHandler<ExceptionEventArgs> OutputProcException;
        void ShowDiagWindow(bool show);
        event CancelEventHandler LostHeartbeat;
        event EventHandler RegainedHeartbeat;
        event EventHandler ConnectionTypeChanged;
        HardwareID HardwareID { get; }
    }

    public interface ISCFDeviceInfo : IDeviceInfo
    {
        SCFDeviceType DeviceType { get; }
        DeviceFamily DeviceFamily { get; }
    }

    /// <summary>
    /// The sent-message typeCode is typed object while the received one is a byte, so
    /// implementations handle the two directions with different parameter types.
    /// </summary>
    public interface ISCFMessageLogger
    {
        void LogSentMessage(string cxnString, string renderedMsg, object typeCode, byte[] msgData);
        void LogReceivedMessage(string cxnString, string renderedMsg, byte typeCode, byte[] msgData);
    }

    public enum ImageContrast { OFF, LIVE, STILL, BOTH }

    public enum LCDCommandType { TAP, HOLD }

    public enum LCDStreamState { SENDFRAMES, STOPFRAMES }

    public enum LiveVideoParameters { STD, LARGE }

    public static class NTSCCommands
    {
        public const string NTSC_FiberKind = "NTSCFIBERKIND";
        public const string NTSC_CladdingDiameter = "NTSCCLADDINGDIAM";
        public const string NTSC_UMPerPixel = "NTSCUMPERPIXEL";
        public const string NTSC_NMPerPixel = "NTSCNMPERPIXEL";
        public const string NTSC_Support = "NTSCSUPPORT";
    }

    public enum OPMType { NONE, STD, HIGHPOWER }

    public enum OverlayMode { None, Rings, RingsAndTable }

    /// <summary>
    /// Command keywords for device text commands. Several are multiword, such as BATTERY LEVEL, and
    /// some values repeat, so two constants can produce the same command text.
    /// </summary>
    public static class SCFDeviceCommands
    {
        public const string GreenThreshold = "GREENTHRESHOLD";
        public const string YellowThreshold = "YELLOWTHRESHOLD";
        public const string DeviceTime = "TIM";
        public const string FiberCenter = "CENTER"; 
        public const string Active = "ACTIVE";
        public const string On = "ON";
        public const string Off = "OFF";
        public const string ButtonPress = "BTN";
        public const string Capture = "CAP";
        public const string Exposure = "EXP";
        public const string Mag = "MAG";
        public const string Model = "MOD";
        /// <summary>
        /// ChallengeResponse and Response both hold RSP, so comparing a reply against either
        /// constant gives the same result.
        /// </summary>
        public const string ChallengeResponse = "RSP";
        public const string SerialNo = "SNO";
        public const string Label = "LABEL";
        public const string Status = "STA";
        public const string Test = "TST";
        public const string ConnectorTestStatus = "CONNTST";
        public const string Unlock = "ULK";
        public const string HardwareAssembly = "HW_ASM";
        public const string HardwareVersion = "HW_VER";
        public const string Version = "VER";
        public const string Video = "VID";
        public const string Zone = "ZON";
        public const string Challenge = "CHG";
        public const string Error = "ERR";
        public const string Shutter = "SHU";
        public const string Calibrations = "CAL";
        public const string StillImageMag = "STILLIMAGEMAG";
        public const string FiberTracking = "FIBERTRACKING";
        public const string CenterTracking = "CENTERTRACKING";
        public const string Echo = "ECH";
        public const string Response = "RSP";
        public const string LiveFrameSize = "USBVIDEOSIZE";
        public const string ForceUsbFS = "FORCEUSBFS";
        public const string USP = "USP";
        public const string PanX = "PNX";
        public const string PanY = "PNY";
        public const string SendFocus = "SENDFOCUS";
        public const string Upload = "UPL";
        public const string Flash = "FBI";
        public const string Tiny = "TINY";
        public const string EnhanceUSBContrast = "ENHANCEUSBCONTRAST";
        public const string FiberKind = "FIBERKIND";
        public const string Log = "LOG";
        public const string Reset = "RST";
        public const string ResetUSB = "RSU";
        public const string FindCenterOnCapture = "FINDCENTERONCAPTURE";
        public const string SelectCalibration = "SEL";
        public const string AutoLightCal = "AUTOLIGHTCAL";
        public const string AutoSizeAndLightCal = "AUTOSIZEANDLIGHT";
        public const string PowerMeterData = "OPMSTORE";
        public const string Connector = "CONNECTOR";
        public const string Profiles = "PROFILE";
        #region Image upload commands

        /// <summary>
        /// These are format strings: string.Format(SaveFonts, "de") yields SDC SAVEUPL
        /// LANGUAGE/de/FONTS.DAT. SaveBootBin has no placeholder and is used as it stands.
        /// </summary>
        public const string SaveBitmaps = "BMP PARSE {0}";
        public const string SaveFonts = "SDC SAVEUPL LANGUAGE/{0}/FONTS.DAT";
        public const string SaveStrings = "SDC SAVEUPL LANGUAGE/{0}/STRINGS.TXT";
        public const string SaveBootBin = "SDC SAVEUPL BOOT.BIN";
        public const string SaveUpload = "SDC SAVEUPL {0}";

        #endregion
        #region File system commands

        /// <summary>
        /// Also a format string: the {0} placeholder takes the directory path, and SDCARD is the
        /// bare SDC prefix shared by these file-system commands.
        /// </summary>
        public const string DirectoryListing = "SDC DIR {0}";
        public const string SDCARD = "SDC";
        public const string MKDIR = "MKDIR";
        public const string DEL = "DEL";

        #endregion File system commands

        public const string USBAppState = "USBAPP";
        public const string App = "APP";
        public const string RTC = "RTC";
        public const string EPOCH = "EPOCH";
        public const string ImageStore = "IMGSTORE";
        public const string OPMType = "OPMTYPE";
        public const string LEDNormalize = "MFG";
        public const string Memory = "MEM";
        public const string Exp0Shutter = "EXP0SHUTTER";
        public const string Exp1000Shutter = "EXP1000SHUTTER";
        public const string Language = "LANGUAGE";
        public const string SupportsRepeatedCapture = "SUPPORTSREPEATEDCAPTURE";
        public const string FCMobile = "FCMOBILE";
        public const string PassFail = "PASSFAIL";
        public const string USBVideo = "USBVIDEO";
        public const string WifiUpdate = "WIFI UPDATE";
        public const string CamBuffer = "CAMBUF";
        public const string UpdateInProgress = "UPDATEINPROGRESS";
        public const string AdvancedFocus = "ADVANCEDFOCUS";
        /// <summary>
        /// HSFailure and ResetCount are USBEnum followed by one more word, and CalibrateFocusMotor
        /// is AutoFocus plus CALIBRATE. Matching text by prefix against the shorter key therefore
        /// also matches the longer one.
        /// </summary>
        public const string HSFailure = "USBENUM HSFAILURE";
        public const string ResetCount = "USBENUM COUNT";
        public const string USBEnum = "USBENUM";
        public const string AutoFocus = "AUTOFOCUS";
        public const string FocusMotor = "FOCUSMOTOR";
        public const string CalibrateFocusMotor = "AUTOFOCUS CALIBRATE";
        public const string USBConnectMode = "USBCONNECTMODE";
        public const string AutoFocusOnInsert = "AUTOFOCUSONINSERT";
        public const string TestOnAutoFocus="TESTONAUTOFOCUS";
        public const string MinCentrationUM = "MINCENTRATIONUM";
        public const string AutoFocusOnInsertOccurred = "AFONINSERTOCCURED";
        public const string NotifyAFOnInsert = "NOTIFYAFONINSERT";
        public const string InspectOutsideZones = "INSPECTOUTSIDEZONES";
        public const string OverlayMode = "OVERLAYMODE";
        public const string Save = "SAVE";
        public const string Power = "POWER";
        public const string ShowCenteringLimit = "SHOWCENTERINGLIMIT";
        public const string USBStatus = "USBSTATUS";
        public const string BFGCharge = "BFG CHARGE";
        public const string BFGVolts = "BFG VOLTS";
        public const string Timeout = "TIMEOUT";
        public const string UserInfo = "USERINFO";
        public const string OPMCxnStatus = "OPMCXNSTATUS";
        public const string BatteryLevel = "BATTERY LEVEL";
        public const string BatteryVolts = "BATTERY VOLTS";
        public const string BatteryChargeState = "BATTERY CHARGESTATE";
        public const string BatteryHealth = "BATTERY HEALTH";
        public const string AutoFocusCount = "AFCOUNT";
        public const string FocusMotorStepCount = "STEPCOUNT";
        public const string PanMotor = "PANMOTOR";
        public const string AutoPan = "AUTOPAN";
        public const string FileGet = "FILE GET";
        public const string TouchScreenCommand = "TSC SIM";
        public const string LCDStreamState = "LCD";
        public const string ChamferView = "CHAMFERVIEW";
    }

    /// <summary>
    /// Numbered from zero in declaration order, so Unknown is 0 and Raven 22. A member added at the
    /// end keeps all existing numbers; one inserted earlier shifts them.
    /// </summary>
    public enum SCFDeviceType { Unknown, Dolphin, Bufeo,  Boto, Chum,  HD4i, HD4iP, OLP_82, OLP_82P, FVAi_2400, FVAi_2400_L, 
        FVAi_2200, FVAi_2080, FVDi_2400, FVDi_2400_L, FVDi_2200, FVDi_2080, FVAi_2030,
        FiberChek, Pacu, Sidewinder, FVAm_1000, Raven}

    /// <summary>
    /// OnDemand is 0 inside a Flags enum, and HasFlag with a zero flag always returns true.
    /// usage.HasFlag(OnDemand) is therefore true for every value, so detecting OnDemand takes an
    /// equality comparison.
    /// </summary>
    [Flags]
    public enum SCFScriptletUsage
    {
        OnDemand = 0,
        OnInit = 0x0001
    }

    /// <summary>
    /// Keyword strings for optical power meter commands on the handset.
    /// </summary>
    public static class SmartFiberDeviceOPMCommands
    {
        public const string OPMState = "OPM";
        public const string OPMRead = "OPMREAD";
        public const string OPMFunc = "OPMFUNC";
        public const string AutoWave = "AUTOWAVE";
        public const string Threshold = "THRESHOLD";
        public const string WaveSel = "WAVESEL";
        public const string NumWavelengths = "NUMWAVELENGTHS";
        public const string SetRef = "SETREF";
        public const string AddWave = "ADDWAVE";
        public const string DelWave = "DELWAVE";
        
        /// <summary>
        /// OPMWave is followed by six sub-keys, from VALUE through WARNING, for a single
        /// wavelength's value, enable state, reference and limits.
        /// </summary>
        public const string OPMWave = "OPMWAV";
        public const string OPMWaveValue = "VALUE";
        public const string OPMWaveEnable = "ENABLE";
        public const string OPMWaveRef = "REFERENCE";
        public const string OPMWaveLowLimit = "LOW";
        public const string OPMWaveHighLimit = "HIGH";
        public const string OPMWaveWarnLimit = "WARNING";
    }

    /// <summary>
    /// Success is 3 and InternalError is 0, so default(SmartFiberFileStatus) reads as InternalError
    /// instead of success.
    /// </summary>
    public enum SmartFiberFileStatus
    {
        InternalError = 0,
        FileNotFound = 1,
        InvalidProfile = 2,
        Success = 3
    }

    /// <summary>
    /// OPMCalUpper is a prefix of OPMCalUpperComplete, and OPMCalWavelength of
    /// OPMCalWavlengthComplete. Comparing by prefix against the shorter string also matches the
    /// FINISH form.
    /// </summary>
    public static class SmartFiberOPMCalCommands
    {
        public const string OPMCalUpperComplete = "OPMCAL UPPER FINISH";
        public const string OPMCalUpper = "OPMCAL UPPER"; 
        public const string OPMCalResistor = "OPMCAL RESISTOR"; 
        public const string OPMCalWavelength = "OPMCAL WAVELENGTH";
        public const string OPMCalWavlengthComplete = "OPMCAL WAVELENGTH FINISH";
        public const string OPMCalExpDate = "OPMCAL EXP_DATE";
    }

    public enum StillImageCaptureType { LOW, HIGH, BOTH}

    /// <summary>
    /// Image is an alias of Still (both 0x01), and Inspection is Pass|Fail = 0x06. For Pass|Conn
    /// (0x0A), HasFlag(Inspection) is false because the Fail bit is missing, while (value &amp;
    /// Inspection) != 0 is true. ToString on 0x01 may print either Image or Still.
    /// </summary>
    [Flags]
    public enum StoredImageType { Image = Still, Still = 0x01, Pass = 0x02, Fail = 0x04, Inspection = Pass | Fail, Conn = 0x08 }

    public enum StoredInspectionFormat { HTML, PDF }

    public enum USBAppState { OPM, PCM, NONE }

    public enum USBConnectMode { FULL, HIGH, AUTO }

    public enum USBSpeed { FS, HS }

    public enum UploadType { None, Flash, BMPImage }

    /// <summary>
    /// The values skip 8 (JobComments is 9) and FiberIDBase is 10, so casting 8 to this type yields
    /// a value with no name.
    /// </summary>
    public enum UserInfoFieldID
    {
        Company = 0,
        Address = 1,
        Customer = 2,
        Location = 3,
        JobID = 4,
        Operator = 5,
        CableID = 6,
        Connector = 7,
        JobComments = 9,
        FiberIDBase = 10
    }

    /// <summary>
    /// Zone parameter keys, grouped as dirt, chip and scratch limits. Active and Name hold the same
    /// text as SCFDeviceCommands.Active and CalParams.Name.
    /// </summary>
    public static class ZoneParams
    {
        public const string Active = "ACTIVE";
        public const string Name = "NAME";
        public const string ID = "ID";
        
        #region MAZU 2.1 Parameters for Dirt
        
        public const string MaxDirtDiam = "MAXDIRTDIAM";
        public const string MaxDirtArea = "MAXDIRTAREA";
        public const string MaxSumDirtDiam = "MAXSUMDIRTDIAM";
        public const string MaxSumDirtArea = "MAXSUMDIRTAREA";
        public const string MaxNumDirt = "MAXNUMDIRT";
        public const string MinDirtDiam = "MINDIRTDIAM";
        public const string MinDirtArea = "MINDIRTAREA";
        
        #endregion

        #region MAZU 2.1 Parameters for Chips

        public const string MaxChipExtent = "MAXCHIPEXTENT";
        public const string MaxChipDiam = "MAXCHIPDIAM";
        public const string MaxChipArea = "MAXCHIPAREA";
        public const string MaxSumChipExtent = "MAXSUMCHIPEXTENT";
        public const string MaxSumChipArea = "MAXSUMCHIPAREA";
        public const string MaxSumChipDiam = "MAXSUMCHIPDIAM";
        public const string MaxNumChip = "MAXNUMCHIP";
        public const string MinChipExtent = "MINCHIPEXTENT";
        public const string MinChipArea = "MINCHIPAREA";
        public const string MinChipDiam = "MINCHIPDIAM";

        #endregion

        #region Parameters for Scratches
        public const string MaxNumScratch = "MAXNUMSCRATCH";
        public const string MaxScratchWidth = "MAXSCRATCHWIDTH";
        public const string MinScratchWidth = "MINSCRATCHWIDTH";

        #endregion
    }

    /// <summary>
    /// Low is 0, so default(ZoomLevel) is Low.
    /// </summary>
    public enum ZoomLevel { Low, High }
}
