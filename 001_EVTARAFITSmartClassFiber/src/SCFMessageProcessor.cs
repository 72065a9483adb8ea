using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.ObjectProxies;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.DotNetCommons.Collections;
using EVTARA.FIT.Logging;
using EVTARA.FIT.USBPowerMeter;
using EVTARA.FIT.USBPowerMeter.LocalInterfaceMessageParsers;
using EVTARA.FIT.Devices;
using InterfaceMessage = EVTARA.FIT.Communication.ObjectProxies.InterfaceMessage;

namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// Acts as both the sending and the receiving end for InterfaceMessage. Apart from the profile
    /// batch fields, which are guarded by _profileCmdsLock, state is read and written without locks
    /// by whichever thread the underlying streams raise their events on.
    /// </summary>
    public class SCFMessageProcessor : ISendMessage<InterfaceMessage>, IReceiveMessage<InterfaceMessage>, IDetachable
    {
        /// <summary>
        /// Static and shared by every instance; the static frame builders also log through it.
        /// </summary>
        internal static readonly ILogger Logger = LoggingService.GetLogger(typeof(SCFMessageProcessor));

        //A set of commands that won't quit.  We give these a pass if they don't continue to work.
        private static List<String> _ValidCommands = new List<String>(new string[] { "CAL", "OPMWAV", "OPMFUNC", "PROFILE", "IMGSTORE", "TINY", "MFG", "MEM", "EXP0SHUTTER", "EXP1000SHUTTER", "SDC", "CENTER", "USBENUM", "FOCUSMOTOR", "AUTOFOCUS" });

        /// <summary>
        /// The transport for all outgoing bytes and the source of incoming binary frames;
        /// DeviceType and FirmwareVersion are read from it to decide device-specific behaviour.
        /// </summary>
        private ISCFBinaryMsgStream _binaryMsgStream;
        /// <summary>
        /// Profile parameters still waiting for a reply, keyed by the upper-case name sent; set by
        /// SendCommands and pruned by ProcessStringMessage under _profileCmdsLock. It stays null
        /// until a profile batch is sent.
        /// </summary>
        private IDictionary<String, String> _profileCmds;
        /// <summary>
        /// Keyed by the memory slot in "CAL slot PARAM" replies; ParseCalParams fills it one
        /// parameter at a time and the whole dictionary is handed out on
        /// CALIBRATIONS_LOAD_COMPLETE. Nothing here clears it, so slots seen earlier stay in later
        /// loads.
        /// </summary>
        private Dictionary<int, StoredCalibration> _deviceCalibrations = new Dictionary<int, StoredCalibration>();
        /// <summary>
        /// Keyed by wavelength; cleared when a StoredWavelengths request is sent, filled by OPMWAV,
        /// ADDWAVE and DELWAVE replies, and delivered on WAVLENGTH_LOAD_COMPLETE. The dictionary
        /// object itself is the payload, so a receiver holds a reference that later replies keep
        /// changing.
        /// </summary>
        private Dictionary<int, StoredWavelength> _deviceWavelengths = new Dictionary<int, StoredWavelength>();
        /// <summary>
        /// Name-to-value pairs from PROFILE replies whose second token is not a known subcommand;
        /// cleared when a ProfilesMap request is sent and delivered on PROFILE_MAP_LOAD_COMPLETE.
        /// </summary>
        private Dictionary<String, String> _deviceProfileMap = new Dictionary<String, String>();
        /// <summary>
        /// Same role as the profile map but for CONNECTOR replies; cleared when a ConnectorMap
        /// request is sent and delivered on CONNECTOR_MAP_LOAD_COMPLETE.
        /// </summary>
        private Dictionary<String, String> _deviceConnectorMap = new Dictionary<String, String>();
        /// <summary>
        /// Used for the blocking request that turns video off before a profile batch, and exposed
        /// to callers through StringMsgSynchronizer.
        /// </summary>
        private SCFStringMsgSynchronizer _stringMsgSynchronizer;
        private SCFStringMsgStream _stringMsgStream;
        /// <summary>
        /// Lines gathered between "SDC DIR" START and END replies; the same list object is returned
        /// at END and cleared again at the next START.
        /// </summary>
        private List<String> _currentDirListing = new List<String>();
        /// <summary>
        /// The result being assembled for a test, import or connector test; null outside one.
        /// InitImportPackage or a metadata file creates it, and DisposeImportPackage drops it right
        /// after the finishing message has been built around it.
        /// </summary>
        private ImportedImagePackage _curImportPackage;
        /// <summary>
        /// Still images received while a package is being collected; created and nulled together
        /// with the feature-map list, so both are null or both are set.
        /// </summary>
        private List<VideoImage> _curImportImageArray;
        private List<VideoImage> _curImportFeatureArray;
        /// <summary>
        /// One object reused for every focus-motor calibration: EXP, MINCONTRAST and OFFSET replies
        /// set its fields and the CALIBRATE reply sends it, so each result delivered is the same
        /// instance.
        /// </summary>
        private FocusMotorCalResult _focusMotorCalResult = new FocusMotorCalResult();
        /// <summary>
        /// Gates live video and LCD frames only; still images, feature maps and every other frame
        /// type are processed whatever its value.
        /// </summary>
        private bool _processVideoFrames = true;
        /// <summary>
        /// Assembled one field at a time from RTC text frames and delivered on
        /// SYNC_DATETIME_COMPLETE; it starts at DateTime.MinValue, i.e. year 1, January, day 1,
        /// midnight.
        /// </summary>
        private DateTime syncDateTime = DateTime.MinValue;
        private const string SPACE = " ";
        // Pattern using a non-capturing group in which:
        //  (1) Any non-whitespace that follows a non-capturing space is a capturing group.
        //  (2) An embedded quote followed by whitespace is also a capturing group.
        //  (3) Any leftover whitespace is its own group as well.        
        private const string MATCH_SPACES_WITH_EMBEDDED_QUOTES = @"""([^""]+?)""\s?|([^\s]+)\s?|\s";

        public SCFMessageProcessor(ISCFBinaryMsgStream binaryMsgStream)
        {
            _binaryMsgStream = binaryMsgStream;
            // Binary frames are dispatched here by header; the string stream built next on the
            // same binary stream supplies the text replies handled by
            // stringMsgStream_MessageReceived.
            _binaryMsgStream.MessageReceived += binaryMsgStream_MessageReceived;

            _stringMsgStream = new SCFStringMsgStream(_binaryMsgStream);
            // The synchronizer subscribes first, so a reply has passed it before the processor
            // hands it to a waiting member: the caller woken cannot take it as the answer to the
            // next request it sends.
            _stringMsgSynchronizer = new SCFStringMsgSynchronizer(_stringMsgStream);
            // Attached after the synchronizer has been created, which is the order the comment
            // above depends on.
            _stringMsgStream.MessageReceived += stringMsgStream_MessageReceived;
        }

        #region IDetachable Members

        /// <summary>
        /// The own handlers are removed first so no event reaches this object while the inner
        /// layers are being detached. The synchronizer and string stream, created in the
        /// constructor, are always detached; the binary stream passed in is detached only when
        /// recursive is true.
        /// </summary>
        public void Detach(bool recursive = true)
        {
            _binaryMsgStream.MessageReceived -= binaryMsgStream_MessageReceived;
            _stringMsgStream.MessageReceived -= stringMsgStream_MessageReceived;

            _stringMsgSynchronizer.Detach(recursive);
            _stringMsgStream.Detach(recursive);

            if (recursive)
                _binaryMsgStream.Detach(true);
        }

        #endregion

        #region ISendMessage<InterfaceMessage> Members

        /// <summary>
        /// Headers without a device command produce null and are dropped without error; a
        /// ProfileSet also produces null because it sends its own commands before returning, which
        /// blocks this call until that batch ends.
        /// </summary>
        public void Send(InterfaceMessage msg)
        {
            SCFBinaryMessage binMsg = ProcessSentMessage(msg);
            if (binMsg != null)
                _binaryMsgStream.Send(binMsg);
        }

        /// <summary>
        /// Builds the bytes for one outgoing message: the mapped command text, plus an argument
        /// formatted according to the header, framed as "\r" + text + "\r" in UTF-8. For example a
        /// Speed message with payload 3 becomes CR, the mapped command, " 3", CR. Only the headers
        /// listed in the switch accept a non-null payload; any other mapped header with a payload
        /// throws.
        /// </summary>
        private SCFBinaryMessage ProcessSentMessage(InterfaceMessage msg)
        {
            string header = msg.Header;

            string cmd = null;

            if (SCFMessageTypes.DeviceCommandMap.ContainsKey(header))
                cmd = SCFMessageTypes.DeviceCommandMap[header];

            // An unmapped header returns here, before any cache is cleared or package reset.
            if (cmd == null)
                return null;

            // The three request caches are emptied before the request goes out so the replies that
            // follow rebuild them from nothing rather than adding to an older set.
            if (header == InterfaceMessageMap.StoredWavelengths)
                _deviceWavelengths.Clear();

            if (header == InterfaceMessageMap.ProfilesMap)
                _deviceProfileMap.Clear();

            if (header == InterfaceMessageMap.ConnectorMap)
                _deviceConnectorMap.Clear();

            // With a null payload the switch is skipped and the bare command is sent, which is how
            // query requests are formed.
            if (msg.Payload != null)
            {
                switch (msg.Header)
                {
                    // These headers accept a payload but do not use it; the command is sent
                    // unchanged.
                    case InterfaceMessageMap.SaveBootBin:
                    case InterfaceMessageMap.ProfileCount:
                    case InterfaceMessageMap.ImportCount:
                    case InterfaceMessageMap.SetReference:
                        break;
                    case InterfaceMessageMap.EnableUSBVideo:
                    case InterfaceMessageMap.EnablePassFail:
                    case InterfaceMessageMap.EnableFCMobile:
                        // The value is sent as hex text, adding the prefix only if absent: "1"
                        // becomes "0x1" and "0x1" stays "0x1".
                        string value = msg.Payload.ToString().Trim();
                        string zeroX = value.StartsWith("0x") ? string.Empty : "0x";
                        cmd += " " + zeroX + value;
                        break;
                    case InterfaceMessageMap.DeleteFileDir:
                    case InterfaceMessageMap.CreateDirectory:
                        // Appended with ToString, so the text is exactly what the payload object
                        // prints.
                        cmd += " " + msg.Payload.ToString();
                        break;
                    case InterfaceMessageMap.Language:
                        // A payload other than a CultureInfo sends the bare command, the same as a
                        // query; culture.Name supplies the text, such as "en-US".
                        if (msg.Payload is CultureInfo)
                        {
                            CultureInfo culture = msg.Payload as CultureInfo;
                            cmd += " " + culture.Name;
                        }
                        break;
                    case InterfaceMessageMap.DateTime:
                        // The single command is replaced by six "RTC field value" lines joined by
                        // CR, in the order second, minute, hour, year, month, day; for hour 9 the
                        // line is "RTC HOUR 9". The final framing adds a leading CR and one more
                        // after the last line. The day goes last, matching the clamping done when
                        // RTC text frames are read back.
                        if (msg.Payload is DateTime)
                        {
                            DateTime date = (DateTime)msg.Payload;
                            var cb = new StringBuilder();
                            cb.AppendFormat(CultureInfo.InvariantCulture, "{0} SEC {1}\r", "RTC", date.Second);
                            cb.AppendFormat(CultureInfo.InvariantCulture, "{0} MIN {1}\r", "RTC", date.Minute);
                            cb.AppendFormat(CultureInfo.InvariantCulture, "{0} HOUR {1}\r", "RTC", date.Hour);
                            cb.AppendFormat(CultureInfo.InvariantCulture, "{0} YEAR {1}\r", "RTC", date.Year);
                            cb.AppendFormat(CultureInfo.InvariantCulture, "{0} MONTH {1}\r", "RTC", date.Month);
                            cb.AppendFormat(CultureInfo.InvariantCulture, "{0} DAY {1}\r", "RTC", date.Day);
                            cmd = cb.ToString();
                        }
                        break;
                    case InterfaceMessageMap.SaveBitmaps:
                    case InterfaceMessageMap.SaveFonts:
                    case InterfaceMessageMap.SaveStrings:
                    case InterfaceMessageMap.SaveUpload:
                        // Here the mapped command is a format pattern with a {0} item that the
                        // payload fills, formatted with the current culture.
                        cmd = String.Format(cmd, msg.Payload);
                        break;
                    case InterfaceMessageMap.InspectOutsideZones:
                    case InterfaceMessageMap.NotifyAFOnInsert:
                    case InterfaceMessageMap.AutoFocusOnInsert:
                    case InterfaceMessageMap.TestOnAutoFocus:
                    case InterfaceMessageMap.AdvancedFocus:
                    case InterfaceMessageMap.ForceUSBFS:
                    case InterfaceMessageMap.FindCenterOnCapture:
                    case InterfaceMessageMap.Video:
                    case InterfaceMessageMap.SendFocus:
                    case InterfaceMessageMap.SetAutoWaveMode:
                    case InterfaceMessageMap.ShowCenteringLimit:
                    case InterfaceMessageMap.AutoLightCalEnabled:
                    case InterfaceMessageMap.AutoSizeAndLightCalEnabled:
                        // The payload must be a boxed bool, or the cast throws
                        // InvalidCastException; true sends " ON" and false " OFF".
                        cmd += " " + ((bool)msg.Payload ? BoolOnOff.ON : BoolOnOff.OFF);
                        break;
                    case InterfaceMessageMap.USBAppState:
                        // An enum payload is appended by its member name.
                        cmd += " " + ((USBAppState)msg.Payload);
                        break;
                    case InterfaceMessageMap.AppState:
                        cmd += " " + ((AppState)msg.Payload);
                        break;
                    case InterfaceMessageMap.GetConnectorTest:
                    case InterfaceMessageMap.ImportGet:
                        // A fresh package and image lists are started before the request leaves,
                        // so the stills, feature maps and metadata that answer it are collected;
                        // any package still in progress is discarded.
                        InitImportPackage();
                        cmd += " " + msg.Payload;
                        break;
                    case InterfaceMessageMap.CenterTracking:
                        // This flag uses "1"/"0" rather than ON/OFF, matching the CENTERTRACKING
                        // reply, which is read as true only for "1".
                        cmd += " " + ((bool)msg.Payload ? "1" : "0");
                        break;
                    //------------ Basic commands with numbers as payload 
                    case InterfaceMessageMap.TinyCommand:
                    case InterfaceMessageMap.OPMType:
                    case InterfaceMessageMap.ImportDelete:
                    case InterfaceMessageMap.ImportDirectory:
                    case InterfaceMessageMap.ImportGroupDirectory:
                    case InterfaceMessageMap.ProfilesMap:
                    case InterfaceMessageMap.ProfileGet:
                    case InterfaceMessageMap.ProfilePut:
                    case InterfaceMessageMap.ProfileDelete:
                    case InterfaceMessageMap.AppliedProfile:
                    case InterfaceMessageMap.ConnectorGet:
                    case InterfaceMessageMap.ConnectorPut:
                    case InterfaceMessageMap.ConnectorDelete:
                    case InterfaceMessageMap.Speed:
                    case InterfaceMessageMap.EnhanceUSBContrast:
                    case InterfaceMessageMap.FiberTracking:
                    case InterfaceMessageMap.LiveFrameSize:
                    case InterfaceMessageMap.Exposure:
                    case InterfaceMessageMap.HighExposure:
                    case InterfaceMessageMap.HighExposureStill:
                    case InterfaceMessageMap.LowExposureStill:
                    case InterfaceMessageMap.Magnification:
                    case InterfaceMessageMap.UnlockResponse:
                    case InterfaceMessageMap.NTSCMicronsPerPixel:
                    case InterfaceMessageMap.NTSCFiberKind:
                    case InterfaceMessageMap.NTSCCladdingDiameter:
                    case InterfaceMessageMap.StillImageCaptureType:
                    case InterfaceMessageMap.CaptureButtonMode:
                    case InterfaceMessageMap.USBConnectMode:
                    case InterfaceMessageMap.PanX:
                    case InterfaceMessageMap.PanY:
                    case InterfaceMessageMap.UMPerPixel:
                    case InterfaceMessageMap.SelectCalibration:
                    case InterfaceMessageMap.SelectedCalibrationIndex:
                    case InterfaceMessageMap.MarkCalibrationInactive:
                    case InterfaceMessageMap.UpdateCalibrationParameter:
                    case InterfaceMessageMap.EchoLoadCalibrationsComplete:
                    case InterfaceMessageMap.EchoSaveCalibrationComplete:
                    case InterfaceMessageMap.EchoLoadWavelengthsComplete:
                    case InterfaceMessageMap.EchoLoadProfileMapComplete:
                    case InterfaceMessageMap.EchoLoadImportFileComplete:
                    case InterfaceMessageMap.EchoRunInspectionComplete:
                    case InterfaceMessageMap.EchoSyncDateTimeComplete:
                    case InterfaceMessageMap.EchoLoadConnectorMapComplete:
                    case InterfaceMessageMap.EchoLoadConnectorTestComplete:
                    case InterfaceMessageMap.FiberKind:
                    case InterfaceMessageMap.CladdingDiameter:
                    case InterfaceMessageMap.CoreDiameter:
                    case InterfaceMessageMap.FlashFirmware:
                    case InterfaceMessageMap.LoadOPMData:
                    case InterfaceMessageMap.DeleteOPMData:
                    case InterfaceMessageMap.AdHocCommand:
                    case InterfaceMessageMap.ResetUSB:
                    case InterfaceMessageMap.FiberCenter:
                    case InterfaceMessageMap.Memory:
                    case InterfaceMessageMap.FocusMotorMoveRel:
                    case InterfaceMessageMap.PhysicalPanX:
                    case InterfaceMessageMap.AutoPanX:
                    case InterfaceMessageMap.ChamferFocusOffset:
                    case InterfaceMessageMap.LCDScreenX:
                    case InterfaceMessageMap.LCDScreenY:
                    case InterfaceMessageMap.LCDCommandType:
                    case InterfaceMessageMap.LCDStreamState:
                    case InterfaceMessageMap.SaveCameraBuffer:
                        // Formatted culture-independently, so a double such as 1.5 is always sent
                        // as "1.5" whatever the PC's regional settings.
                        cmd += " " + MiscUtils.ToInvariantString(msg.Payload);
                        break;
                    case InterfaceMessageMap.ConnectorHandle:
                        // not really sure what NV means but it means CONNECTOR APPLY payload NV
                        cmd += " " + MiscUtils.ToInvariantString(msg.Payload) + " NV";
                        break;
                    case InterfaceMessageMap.UpdateInProgress:
                        // Upper-cased so a bool payload true is sent as "TRUE".
                        cmd += " " + msg.Payload.ToString().ToUpper();
                        break;
                    case InterfaceMessageMap.DirectoryListing:
                        // The payload must be a string; it fills the {0} item of the mapped
                        // pattern.
                        cmd = String.Format(cmd, (string)msg.Payload);
                        break;
                    case InterfaceMessageMap.SendUpperCalCommand:
                        // If the payload is not this type the bare command is sent; the reading
                        // goes out with four decimals, e.g. 12.3 as "12.3000".
                        UpperResistorCalibrationInfo info = msg.Payload as UpperResistorCalibrationInfo;
                        if (info != null)
                        {
                            cmd += " " + String.Format(CultureInfo.InvariantCulture, "{0:f4}", info.Reading);
                        }
                        break;
                    case InterfaceMessageMap.SendCalCommand:
                        ResistorCalibrationInfo reCalInfo = msg.Payload as ResistorCalibrationInfo;
                        if (reCalInfo != null)
                        {
                            // Resistor then value, e.g. resistor 3 and value 1.5 give " 3 1.5000";
                            // a payload of another type sends the bare command.
                            cmd += " " + String.Format(CultureInfo.InvariantCulture, "{0} {1:f4}", reCalInfo.Resistor, reCalInfo.Value);
                        }
                        break;
                    case InterfaceMessageMap.SendWaveCalCommand:
                        WavelengthCalibrationInfo waveCalInfo = msg.Payload as WavelengthCalibrationInfo;
                        if (waveCalInfo != null)
                        {
                            // Wavelength then value with four decimals, e.g. 1310 and 0.25 give "
                            // 1310 0.2500".
                            cmd += " " + String.Format(CultureInfo.InvariantCulture, "{0} {1:f4}", waveCalInfo.Wavelength, waveCalInfo.Value);
                        }
                        break;
                    case InterfaceMessageMap.SendUpperCalComplete:
                    case InterfaceMessageMap.SendWaveCalComplete:
                    case InterfaceMessageMap.ReadingValues:
                    case InterfaceMessageMap.Threshold:
                    case InterfaceMessageMap.Wavelength:
                    case InterfaceMessageMap.AddStoredWavelength:
                    case InterfaceMessageMap.DelStoredWavelength:
                    case InterfaceMessageMap.DeviceType:
                    case InterfaceMessageMap.StoredWavelengths:
                    case InterfaceMessageMap.AutoWavelengthMode:
                    case InterfaceMessageMap.EchoUpdateWavelengthComplete:
                    case InterfaceMessageMap.UpdateWavelengthParameter:
                    case InterfaceMessageMap.Echo:
                        // Unlike the numeric group above, these use ToString, so a double payload
                        // follows the current culture's decimal separator.
                        cmd += " " + msg.Payload.ToString();
                        break;
                    case InterfaceMessageMap.UploadRequest:
                        UploadRequestInfo requestInfo = msg.Payload as UploadRequestInfo;
                        if (requestInfo != null)
                        {
                            // Size then offset, separated by spaces, e.g. 512 and 1024 give " 512
                            // 1024"; no culture is given for the formatting.
                            cmd += String.Format(" {0} {1}", requestInfo.Size, requestInfo.Offset);
                        }
                        break;
                    case InterfaceMessageMap.UploadPayload:
                        // Raw upload bytes are sent as they are, without the CR framing; the
                        // payload must be a byte[] or the cast throws.
                        return new SCFBinaryMessage(msg.Header, (byte[])msg.Payload);
                    case InterfaceMessageMap.ProfileSet:
                        // The profile goes out as its own acknowledged batch; returning null tells
                        // Send that nothing is left to send.
                        SendProfileSet2(msg.Payload as SCFInspectionProfile);
                        return null;                        
                    case InterfaceMessageMap.FileGet:
                        // The mapped command is replaced by fixed "FILE GET " text followed by the
                        // payload.
                        cmd = "FILE GET " + msg.Payload.ToString();
                        break;
                    case InterfaceMessageMap.MinCentrationUM:
                        {
                            string payLoadAsString;
                            // The payload must be a boxed int; a negative value is sent as "N/A",
                            // zero or more as the number.
                            if ((int)msg.Payload >= 0) {
                                payLoadAsString = MiscUtils.ToInvariantString(msg.Payload);
                            } else {
                                payLoadAsString = "N/A";  
                            }
                            
                            cmd += " " + payLoadAsString;
                        }
                        break;
                    case InterfaceMessageMap.TestedImageOverlays:
                        // Rings sends "RINGS", RingsAndTable "TABLE", any other mode "NONE"; the
                        // reply parser reads "RINGS+TABLE" for the combined mode.
                        if (msg.Payload is OverlayMode)
                        {
                            string payLoad = "NONE";
                            if ((OverlayMode)msg.Payload == OverlayMode.Rings)
                            {
                                payLoad = "RINGS";
                            }
                            else if ((OverlayMode)msg.Payload == OverlayMode.RingsAndTable)
                            {
                                payLoad = "TABLE";
                            }
                            cmd += " " + payLoad;
                        }
                        break;
                    case InterfaceMessageMap.AutoOff_OnBattery:
                    case InterfaceMessageMap.AutoOff_OnPower:
                    case InterfaceMessageMap.Screensaver_OnBattery:
                    case InterfaceMessageMap.Screensaver_OnPower:
                        // A payload of another type sends the bare command; each AutoOffTime
                        // member maps to the device word shown.
                        if (msg.Payload is AutoOffTime)
                        {
                            switch ((AutoOffTime)msg.Payload)
                            {
                                case AutoOffTime.Never :
                                    cmd += " NEVER";
                                    break;
                                case AutoOffTime.OneMin:
                                    cmd += " 1MIN";
                                    break;
                                case AutoOffTime.FiveMin:
                                    cmd += " 5MIN";
                                    break;
                                case AutoOffTime.TenMin:
                                    cmd += " 10MIN";
                                    break;
                                case AutoOffTime.ThirtyMin:
                                    cmd += " 30MIN";
                                    break;
                                default:
                                    // AutoOffTime does not exists, this will cause a "Unknown message" exception in this library
                                    // UI LAYTER MUST TAKE CARE OF THIS TO AVOID INVALID INSPECTOR COMMAND
                                    break;
                            }
                        }
                        break;
                    default:
                        // Reached by a mapped header that carries a payload but has no case above,
                        // so any new header that takes a payload must be added to this switch.
                        throw new Exception(String.Format("SmartMessageParser::Convert Unknown message type {0}", header));
                }
            }
            // A fiber test resets the import package whatever its payload, so the images of this
            // test are not mixed with those of an earlier one.
            if (header == InterfaceMessageMap.TestFiber)
                InitImportPackage();
            return new SCFBinaryMessage(msg.Header, Encoding.UTF8.GetBytes("\r" + cmd + "\r"));
        }

        #endregion

        #region IReceiveMessage<InterfaceMessage> Members

        public event EventHandler<InterfaceMessage> MessageReceived;

        #endregion

        #region Event Handlers

        /// <summary>
        /// Headers may arrive as a byte or a ushort; any other type leaves header at 0. Known frame
        /// types go to their decoders; for any other value the high byte is checked for a progress
        /// message, whose low byte names the transfer being reported, e.g. (ProgressMessage
        /// &lt;&lt; 8) | StillImageFrame reports still-image progress.
        /// </summary>
        void binaryMsgStream_MessageReceived(object sender, SCFBinaryMessage msg)
        {
            ushort header = 0;
            if (msg.Header is byte)
                header = (byte)msg.Header;
            else if (msg.Header is ushort)
                header = (ushort)msg.Header;

            switch (header)
            {
                case SCFMessageTypes.VideoFrame:
                    ProcessVideoFrame(msg.Payload);
                    break;
                case SCFMessageTypes.StillImageFrame:
                    ProcessStillImage(msg.Payload);
                    break;
                case SCFMessageTypes.PowerMeterData:
                    ProcessPowerMeterData(msg.Payload);
                    break;
                case SCFMessageTypes.FileInfo:
                    ProcessFileMessage(msg.Payload);
                    break;
                case SCFMessageTypes.TextFrame:
                    ProcessTextMessage(msg.Payload);
                    break;
                case SCFMessageTypes.InspectionReport:
                    ProcessInspectionReport(msg.Payload);
                    break;
                case SCFMessageTypes.FeatureMap:
                    ProcessFeatureMap(msg.Payload);
                    break;
                case SCFMessageTypes.LCDFrame:
                    ProcessLCDMessage(msg.Payload);
                    break;
                default:
                    if ((header >> 8) == SCFMessageTypes.ProgressMessage)
                    {
                        ProcessProgressMessage((byte)header, msg.Payload);
                    }
                    break;
            }
        }

        /// <summary>
        /// Replies that only update stored state, or that are not recognised, give null and raise
        /// nothing.
        /// </summary>
        void stringMsgStream_MessageReceived(object sender, SCFStringMessage msg)
        {
            InterfaceMessage iMsg = ProcessStringMessage(msg);
            if (iMsg != null)
                RaiseInterfaceMessageReceived(iMsg);
        }

        #endregion

        #region Parsing

        /// <summary>
        /// Turns one text reply into at most one InterfaceMessage, choosing by the first command
        /// word and then by later words or the response text. Before any parsing, a reply to a
        /// pending profile parameter is ticked off, so the profile batch sees every answer, even
        /// error replies. Many cases only update shared fields (calibrations, wavelengths, maps,
        /// focus calibration, directory state) and return null, leaving the data to be delivered by
        /// a later completion reply.
        /// </summary>
        InterfaceMessage ProcessStringMessage(SCFStringMessage msg)
        {
            if (msg.Cmd == null)
                return null;

            string header = msg.Header;
            string response = msg.Payload;
            string[] cmdParts = msg.CmdParts;
            string[] responseParts = msg.ResponseParts;

            // A profile parameter the device refuses is answered as well.
            lock (_profileCmdsLock)
            {
                // Remove is keyed by the reply header, so only replies whose header equals a
                // pending key count; the last one removed wakes SendCommands through the event.
                if (_profileCmds != null && _profileCmds.Count > 0)
                {
                    _profileCmds.Remove(header);
                    if (_profileCmds.Count == 0)
                    {
                        _profileCmdsEvent.Set();
                    }
                }
            }

            if (msg.CmdError)
            {
                // A refused command produces a message only for these two; every other error reply
                // returns null. For the NTSC-support query an error is read as analog support
                // being present.
                switch (cmdParts[0])
                {
                    case "SHOWCENTERINGLIMIT":
                        return new InterfaceMessage(InterfaceMessageMap.ShowCenteringLimit, null, true);
                    case "NTSCSUPPORT":
                        return new InterfaceMessage(InterfaceMessageMap.IsNoAnalogBufeo, false /*default to Analog support if in doubt*/);
                    default:
                        return null;
                }
            }

            switch (cmdParts[0])
            {
                case "LCD":
                    // SENDFRAMES is reported only when the device answered "1" to a SENDFRAMES
                    // request; any other reply or request reports STOPFRAMES.
                    return new InterfaceMessage(InterfaceMessageMap.LCDStreamState, response == "1" && cmdParts[1] == MiscUtils.ToInvariantString(LCDStreamState.SENDFRAMES) ? LCDStreamState.SENDFRAMES : LCDStreamState.STOPFRAMES);
                case "RTC":
                    int seconds;
                    // Only the "RTC EPOCH" form is read here, as seconds added to
                    // MiscUtils.EpochTime; e.g. 60 gives one minute past that epoch. Other RTC
                    // replies return null.
                    if ((cmdParts.Length > 1) && (cmdParts[1] == "EPOCH") && Int32.TryParse(response, out seconds))
                    {
                        DateTime dateTime = MiscUtils.EpochTime.AddSeconds(seconds);
                        return new InterfaceMessage(InterfaceMessageMap.DateTime, dateTime);
                    }
                    break;
                case "GREENTHRESHOLD":
                    // TryParseInt is given -1 for text that does not parse, so a non-numeric
                    // threshold arrives as -1.
                    return new InterfaceMessage(InterfaceMessageMap.GreenThreshold, MiscUtils.TryParseInt(response, -1));
                case "YELLOWTHRESHOLD":
                    return new InterfaceMessage(InterfaceMessageMap.YellowThreshold, MiscUtils.TryParseInt(response, -1));
                case "USBENUM":
                    if (cmdParts.Length > 1)
                    {
                        switch (cmdParts[1])
                        {
                            case "COUNT":
                                return new InterfaceMessage(InterfaceMessageMap.ResetCount, MiscUtils.TryParseInt(response, -1));
                            case "HSFAILURE":
                                return new InterfaceMessage(InterfaceMessageMap.HSFailure, MiscUtils.TryParseBool(response, false));
                        }
                    }
                    break;
                case "FOCUSMOTOR":
                    if (cmdParts.Length > 1 && cmdParts[1] == "MOVEREL")
                        return new InterfaceMessage(InterfaceMessageMap.FocusMotorMoveComplete, MiscUtils.TryParseInt(response, 0));
                    break;
                case "AFONINSERTOCCURED":
                    return new InterfaceMessage(InterfaceMessageMap.AutoFocusOnInsertComplete, MiscUtils.TryParseInt(response, 0));
                case "NOTIFYAFONINSERT":
                    return new InterfaceMessage(InterfaceMessageMap.NotifyAFOnInsert, ParseBoolOnOff(response));
                case "AUTOFOCUSONINSERT":
                    return new InterfaceMessage(InterfaceMessageMap.AutoFocusOnInsert, ParseBoolOnOff(response));
                case "TESTONAUTOFOCUS":
                    return new InterfaceMessage(InterfaceMessageMap.TestOnAutoFocus, ParseBoolOnOff(response));
                case "INSPECTOUTSIDEZONES":
                    return new InterfaceMessage(InterfaceMessageMap.InspectOutsideZones, ParseBoolOnOff(response));
                case "AUTOFOCUS":
                    if (cmdParts.Length > 1)
                    {
                        switch (cmdParts[1])
                        {
                            case "TST":
                                // A code of 9 is rewritten to -2 before the cast, the same
                                // remapping as the bare AUTOFOCUS reply; text that does not parse
                                // becomes Int32.MinValue and is cast as it is.
                                int focusTst = MiscUtils.TryParseInt(responseParts[0], Int32.MinValue);
                                if (focusTst == 9)
                                    focusTst = -2;

                                return new InterfaceMessage(InterfaceMessageMap.AutoFocus, (AutoFocusResultCode)focusTst);
                            case "EXP":
                                // These three replies only fill the shared calibration result and
                                // return null; the CALIBRATE reply that follows sends it.
                                _focusMotorCalResult.Exposure = MiscUtils.TryParseDouble(response, 0);
                                break;
                            case "MINCONTRAST":
                                _focusMotorCalResult.MinContrast = MiscUtils.TryParseDouble(response, 0);
                                break;
                            case "OFFSET":
                                _focusMotorCalResult.Offset = MiscUtils.TryParseDouble(response, 0);
                                break;
                            case "CALIBRATE":
                                _focusMotorCalResult.Result = MiscUtils.TryParseInt(response, 0);
                                return new InterfaceMessage(InterfaceMessageMap.FocusMotorCalibrate, _focusMotorCalResult);
                        }
                    }
                    else
                    {
                        // "STARTED" raises AutoFocus with no payload; a numeric code raises the
                        // result, with 9 turned into -2; text that does not parse raises nothing.
                        if (response == "STARTED")
                        {
                            return new InterfaceMessage(InterfaceMessageMap.AutoFocus);
                        }
                        int focus = MiscUtils.TryParseInt(response, Int32.MinValue);   // NOAF will be -2
                        
                        if (focus == 9)
                            focus = -2;

                        if (focus != Int32.MinValue)
                            return new InterfaceMessage(InterfaceMessageMap.AutoFocus, (AutoFocusResultCode)focus);
                    }
                    break;
                case "ADVANCEDFOCUS":
                    return new InterfaceMessage(InterfaceMessageMap.AdvancedFocus, ParseBoolOnOff(response));
                case "TIM":
                    Console.WriteLine("time = {0}", response);
                    // The reply is also written to the console before being parsed, 0 standing for
                    // text that is not a number.
                    return new InterfaceMessage(InterfaceMessageMap.DeviceTime, MiscUtils.TryParseInt(response, 0));
                case "UPDATEINPROGRESS":
                    return new InterfaceMessage(InterfaceMessageMap.UpdateInProgress, MiscUtils.TryParseBool(response, false));
                case "FCMOBILE":
                    // Enum.Parse ignores case but throws ArgumentException for an unknown word;
                    // nothing here catches it, so it reaches the code that raised the string
                    // event.
                    EnabledFlags fcMobile = (EnabledFlags)Enum.Parse(typeof(EnabledFlags), response, true);
                    return new InterfaceMessage(InterfaceMessageMap.FCMobileEnabled, fcMobile == EnabledFlags.Enabled);
                case "PASSFAIL":
                    EnabledFlags passFail = (EnabledFlags)Enum.Parse(typeof(EnabledFlags), response, true);
                    return new InterfaceMessage(InterfaceMessageMap.PassFailEnabled, passFail == EnabledFlags.Enabled);
                case "USBVIDEO":
                    EnabledFlags usbVideo = (EnabledFlags)Enum.Parse(typeof(EnabledFlags), response, true);
                    return new InterfaceMessage(InterfaceMessageMap.USBVideoEnabled, usbVideo == EnabledFlags.Enabled);
                case "CENTER":
                    // The reply is "x,y", e.g. "320.5,240" gives XCenter 320.5 and YCenter 240; a
                    // part that does not parse becomes -1, and any other number of parts raises
                    // nothing.
                    String[] center = response.Split(','); 
                    if (center.Length == 2) 
                    {
                        FiberCenter fCenter = new FiberCenter();
                        fCenter.XCenter = MiscUtils.TryParseDouble(center[0], -1);
                        fCenter.YCenter = MiscUtils.TryParseDouble(center[1], -1);

                        return new InterfaceMessage(InterfaceMessageMap.FiberCenter, fCenter);
                    }
                    break;
                case "LANGUAGE":
                    CultureInfo culture = null;
                    try
                    {
                        // A reply that is not a culture name leaves culture null, and the Language
                        // message is still raised with that null payload.
                        culture = new CultureInfo(response.ToUpper());
                    }
                    catch (CultureNotFoundException)
                    {
                        // Because we are trusting the device to provide us the language
                        // we could receive "8" which is not a valid culture name.  This
                        // was happening on the Bufeo.
                    }
                    return new InterfaceMessage(InterfaceMessageMap.Language, culture);
                case "RBG":
                    LEDNormalizeResult ledFineResult = new LEDNormalizeResult();
                    ledFineResult.ColorOffest = MiscUtils.TryParseDouble(response, 0);
                    // Any RBG reply counts as a pass; only the colour offset comes from the text.
                    ledFineResult.Pass = true; // If we got this it passes

                    return new InterfaceMessage(InterfaceMessageMap.LEDNormalize, ledFineResult);

                case "MFG":
                    LEDNormalizeResult ledNormalizeResult = new LEDNormalizeResult();

                    // Three parts mean a pass with low shutter, high shutter and colour offset in
                    // that order; any other count is a failure whose whole response is read as the
                    // low shutter.
                    if (responseParts.Length == 3)
                    {
                        // If we get these, we are passing then
                        ledNormalizeResult.LowShutter = MiscUtils.TryParseInt(responseParts[0], 0);
                        ledNormalizeResult.HighShutter = MiscUtils.TryParseInt(responseParts[1], 0);
                        ledNormalizeResult.ColorOffest = MiscUtils.TryParseDouble(responseParts[2], 0);
                        ledNormalizeResult.Pass = true;
                    }
                    else // We failed if only 1 comes back
                    {
                        ledNormalizeResult.LowShutter = MiscUtils.TryParseInt(response, 0);
                        ledNormalizeResult.Pass = false;
                    }

                    return new InterfaceMessage(InterfaceMessageMap.LEDNormalize, ledNormalizeResult);
                case "MEM":
                    if (responseParts.Length != 0)
                        return new InterfaceMessage(InterfaceMessageMap.Memory, Convert.ToByte(responseParts[responseParts.Length - 1]));
                    break;
                case "EXP0SHUTTER":
                    // Convert.ToInt32 throws for text that is not a number, unlike the TryParse
                    // helpers used elsewhere.
                    return new InterfaceMessage(InterfaceMessageMap.Exp0Shutter, Convert.ToInt32(response));
                case "EXP1000SHUTTER":
                    return new InterfaceMessage(InterfaceMessageMap.Exp1000Shutter, Convert.ToInt32(response));
                case "SDC":
                    // Test DIR FILE aggregates multiple file dir into one return.
                    if (cmdParts.Length > 1)
                    {
                        switch (cmdParts[1])
                        {
                            case "SAVEUPL":
                                // The file name in the third command part, with quotes removed,
                                // decides which save message is raised; names are checked in the
                                // order FONTS.DAT, STRINGS.TXT, BOOT.BIN, and anything else counts
                                // as a general upload. Success is a case-insensitive "SUCCESS".
                                if (cmdParts.Length < 3)
                                    break;
                                if (cmdParts[2].Replace("\"", string.Empty).Contains("FONTS.DAT"))
                                    return new InterfaceMessage(InterfaceMessageMap.SaveFonts, response.ToUpper() == "SUCCESS");
                                if (cmdParts[2].Replace("\"", string.Empty).Contains("STRINGS.TXT"))
                                    return new InterfaceMessage(InterfaceMessageMap.SaveStrings, response.ToUpper() == "SUCCESS");
                                if (cmdParts[2].Replace("\"", string.Empty).Contains("BOOT.BIN"))
                                    return new InterfaceMessage(InterfaceMessageMap.SaveBootBin, response.ToUpper() == "SUCCESS");
                                return new InterfaceMessage(InterfaceMessageMap.SaveUpload, response.ToUpper() == "SUCCESS");
                            case "MKDIR":
                                // A reply of "1" means the directory was made or the item deleted;
                                // anything else, including text that does not parse, means it was
                                // not.
                                return new InterfaceMessage(InterfaceMessageMap.CreateDirectory, MiscUtils.TryParseInt(response, 0) == 1);
                            case "DEL":
                                return new InterfaceMessage(InterfaceMessageMap.DeleteFileDir, MiscUtils.TryParseInt(response, 0) == 1);
                            case "DIR":
                                // START opens collection: gettingDir lets ProcessTextMessage
                                // append listing lines that arrive as text frames. END closes it
                                // and raises the collected list; any other reply changes nothing.
                                switch (response)
                                {
                                    case "START":
                                        gettingDir = true;
                                        _currentDirListing.Clear();
                                        break;
                                    case "END":
                                        gettingDir = false;
                                        return new InterfaceMessage(InterfaceMessageMap.DirectoryListing, _currentDirListing);
                                    default:
                                        break;
                                }
                                break;
                        }
                    }
                    break;
                case "BMP":
                    return new InterfaceMessage(InterfaceMessageMap.SaveBitmaps, MiscUtils.TryParseInt(response, 0) == 1);
                case "UPDATE":
                    return new InterfaceMessage(InterfaceMessageMap.NeedsUpdate, MiscUtils.TryParseInt(response, 0) == 1);
                case "WIFI":
                    if (cmdParts.Length > 1 && cmdParts[1] == "UPDATE")
                        return new InterfaceMessage(InterfaceMessageMap.UpdateWifi, MiscUtils.TryParseInt(response, 0));
                    break;
               case "UPDATE_WIFI":
                    return new InterfaceMessage(InterfaceMessageMap.NeedsWifiUpdate, MiscUtils.TryParseInt(response, 0) == 1);
                //parse challenge, even though response is in hex, returning a string
              case "CHG":
                    // The challenge is hex with or without a "0x" prefix, so "0x1A" and "1A" both
                    // give 26; the payload is that int. Substring(0, 2) needs at least two
                    // characters.
                    int challenge = int.Parse(response.Substring(0,2).Equals("0x")?response.Substring(2):response, NumberStyles.HexNumber);
                    return new InterfaceMessage(InterfaceMessageMap.UnlockChallenge, challenge);
               case "RSP":
                    return new InterfaceMessage(InterfaceMessageMap.UnlockResponse, MiscUtils.TryParseInt(response, 0) == 1);
               case "ULK":
                    return new InterfaceMessage(InterfaceMessageMap.UnlockState, response.ToUpper() == "UNLOCKED");
               case "SNO":
                    return new InterfaceMessage(InterfaceMessageMap.SerialNumber, response);
               case "LABEL":
                    return new InterfaceMessage(InterfaceMessageMap.Label, response);
                case "HW_ASM":
                    return new InterfaceMessage(InterfaceMessageMap.HardwareAssembly, response);
                case "HW_VER":
                    return new InterfaceMessage(InterfaceMessageMap.HardwareVersion, response);
                case "VER":
                    // Exclamation marks are removed before parsing; new Version throws if what is
                    // left is not a dotted version.
                    var firmwareVersion = new Version(response.Replace("!", string.Empty));
                    return new InterfaceMessage(InterfaceMessageMap.FirmwareVersion, firmwareVersion);
                case "LOWMAGEXPLIVE":
                    // Exposures are rounded to one decimal, e.g. 12.34 is reported as 12.3.
                    return new InterfaceMessage(InterfaceMessageMap.Exposure, Math.Round(MiscUtils.TryParseDouble(response, 0), 1));
                case "HIGHMAGEXPLIVE":
                    return new InterfaceMessage(InterfaceMessageMap.HighExposure, Math.Round(MiscUtils.TryParseDouble(response, 0), 1));
                case "LOWMAGEXPSTILL":
                            return new InterfaceMessage(InterfaceMessageMap.LowExposureStill, Math.Round(MiscUtils.TryParseDouble(response, 0), 1));
                case "HIGHMAGEXPSTILL":
                    return new InterfaceMessage(InterfaceMessageMap.HighExposureStill, Math.Round(MiscUtils.TryParseDouble(response, 0), 1));
                case "MAG":
                    // The reply must name a ZoomLevel member, in any case, or Enum.Parse throws.
                    return new InterfaceMessage(InterfaceMessageMap.Magnification, (ZoomLevel)Enum.Parse(typeof(ZoomLevel), response, true));
                case "MOD":
                    return new InterfaceMessage(InterfaceMessageMap.Model, response);
                case "VID":
                    return new InterfaceMessage(InterfaceMessageMap.Video, ParseBoolOnOff(response));
                case "FORCEUSBFS":
                    return new InterfaceMessage(InterfaceMessageMap.ForceUSBFS, ParseBoolOnOff(response));
                case "USBVIDEOSIZE":
                    return new InterfaceMessage(InterfaceMessageMap.LiveFrameSize, (LiveVideoParameters)Enum.Parse(typeof(LiveVideoParameters), response, true));
                case "CENTERTRACKING":
                    return new InterfaceMessage(InterfaceMessageMap.CenterTracking, response == "1");
                case "FIBERTRACKING":
                    return new InterfaceMessage(InterfaceMessageMap.FiberTracking, (FiberTracking)Enum.Parse(typeof(FiberTracking), response, true));
                case "ENHANCEUSBCONTRAST":
                    return new InterfaceMessage(InterfaceMessageMap.EnhanceUSBContrast, (ImageContrast)Enum.Parse(typeof(ImageContrast), response, true));
                case "NTSCUMPERPIXEL":
                    return new InterfaceMessage(InterfaceMessageMap.NTSCMicronsPerPixel, MiscUtils.TryParseDouble(response, 0));
                case "NTSCCLADDINGDIAM":
                    return new InterfaceMessage(InterfaceMessageMap.NTSCCladdingDiameter, MiscUtils.TryParseDouble(response, 0));
                case "NTSCFIBERKIND":
                    return new InterfaceMessage(InterfaceMessageMap.NTSCFiberKind, response);
                case "NTSCSUPPORT":
                    // The parsed flag is negated, so the message carries the opposite of what the
                    // device reports.
                    return new InterfaceMessage(InterfaceMessageMap.IsNoAnalogBufeo, !MiscUtils.TryParseBool(response, false));
                case "USP":
                    return new InterfaceMessage(InterfaceMessageMap.Speed, (USBSpeed)Enum.Parse(typeof(USBSpeed), response, true));
                case "FINDCENTERONCAPTURE":
                    return new InterfaceMessage(InterfaceMessageMap.FindCenterOnCapture, ParseBoolOnOff(response));
                case "SUPPORTSREPEATEDCAPTURE":
                    // Any reply, whatever its text, means the feature is supported.
                    return new InterfaceMessage(InterfaceMessageMap.SupportsRepeatedCapture, true);
                case "SENDFOCUS":
                    return new InterfaceMessage(InterfaceMessageMap.SendFocus, ParseBoolOnOff(response));
                case "STILLIMAGEMAG":
                    return new InterfaceMessage(InterfaceMessageMap.StillImageCaptureType, (StillImageCaptureType)Enum.Parse(typeof(StillImageCaptureType), response, true));
                case "CAPTUREBUTTONMODE":
                    return new InterfaceMessage(InterfaceMessageMap.CaptureButtonMode, (CaptureButtonMode)Enum.Parse(typeof(CaptureButtonMode), response, true));
                case "USBCONNECTMODE":
                    return new InterfaceMessage(InterfaceMessageMap.USBConnectMode, (USBConnectMode)Enum.Parse(typeof(USBConnectMode), response, true));
                case "BTN":
                    return ParseButtonPress(responseParts);
                case "PNX":
                    return new InterfaceMessage(InterfaceMessageMap.PanX, MiscUtils.TryParseInt(response, 0));
                case "PNY":
                    return new InterfaceMessage(InterfaceMessageMap.PanY, MiscUtils.TryParseInt(response, 0));
                case "UMPERPIXEL":
                    return new InterfaceMessage(InterfaceMessageMap.UMPerPixel, MiscUtils.TryParseDouble(response, 0));
                case "ECH":
                    return ParseEchoCommand(response);
                case "CLADDINGDIAM":
                    return new InterfaceMessage(InterfaceMessageMap.CladdingDiameter, MiscUtils.TryParseDouble(response, 0));
                case "COREDIAM":
                    return new InterfaceMessage(InterfaceMessageMap.CoreDiameter, MiscUtils.TryParseDouble(response, 0));
                case "FIBERKIND":
                    return new InterfaceMessage(InterfaceMessageMap.FiberKind, response);
                case "CAL":
                    // ParseCalParams returns null only when the command has fewer than three
                    // parts; otherwise an update is raised even for a parameter it does not
                    // recognise.
                    StoredCalibration cal = ParseCalParams(cmdParts, response);
                    if (cal != null)
                        return new InterfaceMessage(InterfaceMessageMap.UpdateCalibrationParameter, cal);
                    break;
                case "CONNTST":
                    // A one-word CONNTST reply carries the fiber states; SENDSTITCH with a
                    // non-zero reply asks for the connector image, which then arrives as a
                    // ConnectorImage file frame.
                    if (cmdParts.Length == 1)
                        return new InterfaceMessage(InterfaceMessageMap.ConnTestState, ParseConnTestFiberStates(response));
                    else if (cmdParts.Length == 2 && cmdParts[1] == ("SENDSTITCH") && response != "0")
                        return new InterfaceMessage(InterfaceMessageMap.GetConnectorImage, null);
                    break;
                case "SEL":
                    return new InterfaceMessage(InterfaceMessageMap.SelectedCalibrationIndex, MiscUtils.TryParseInt(response, -1));
                case "AUTOLIGHTCAL":
                    return new InterfaceMessage(InterfaceMessageMap.AutoLightCalEnabled, ParseBoolOnOff(response));
                case "AUTOSIZEANDLIGHT":
                    return new InterfaceMessage(InterfaceMessageMap.AutoSizeAndLightCalEnabled, ParseBoolOnOff(response));
                case "TINY":
                    if (cmdParts.Length > 1)
                    {
                        // UPDATE passes on anything but "FAIL"; VERSION passes and parses the
                        // reply as a Version, throwing if it is not one.
                        TinyInfo info = new TinyInfo();

                        switch (cmdParts[1])
                        {
                            case "UPDATE":
                                info.Pass = response != "FAIL";
                                break;
                            case "VERSION":
                                info.Pass = true;
                                info.Version = new Version(response);
                                break;
                        }

                        return new InterfaceMessage(InterfaceMessageMap.TinyCommand, info);
                    }
                    break;
                case "FBI":
                    UploadInfo flashInfo = new UploadInfo();
                    flashInfo.FlashStatus = MiscUtils.TryParseInt(response, 0);
                    return new InterfaceMessage(InterfaceMessageMap.FlashFirmware, flashInfo);
                case "UPL":
                    UploadInfo uploadInfo = new UploadInfo();
                    // The first part is the status. With more than two parts the third is the size
                    // and, when the second is ":" and a fourth exists, the fourth is a hex
                    // checksum, which raises UploadPayload; with two parts or fewer UploadRequest
                    // is raised with only the status.
                    uploadInfo.UploadStatus = MiscUtils.TryParseInt(responseParts[0], 0);

                    if (responseParts.Length > 2)
                    {
                        uploadInfo.UploadSize = MiscUtils.TryParseInt(responseParts[2], 0);
                        if (responseParts[1] == ":" && responseParts.Length >= 4)
                        {
                            // This would happen if the boot.bin is really big.  Eg 10+megs, which overflows int32
                            // and comes back as "bytes"                                 
                            if (responseParts[3].EqualsIgnoreCase("bytes"))
                                uploadInfo.UploadChecksum = -1;
                            else
                                uploadInfo.UploadChecksum = MiscUtils.TryParseHexInt(responseParts[3], 0);
                        }
                        return new InterfaceMessage(InterfaceMessageMap.UploadPayload, uploadInfo);
                    }
                    return new InterfaceMessage(InterfaceMessageMap.UploadRequest, uploadInfo);

                case "OPMSTORE":
                    return new InterfaceMessage(InterfaceMessageMap.DeleteOPMData, ParseBoolOnOff(response));
                case "USBAPP":
                    // Unlike most enum replies here, these two are parsed case-sensitively, so the
                    // text must match the member name exactly.
                    USBAppState appState = (USBAppState)Enum.Parse(typeof(USBAppState), response);
                    return new InterfaceMessage(InterfaceMessageMap.USBAppState, appState);
                case "APP":
                    AppState appStateValue = (AppState)Enum.Parse(typeof(AppState), response);
                    return new InterfaceMessage(InterfaceMessageMap.AppState, appStateValue);
                case "OPMREAD":
                    return new InterfaceMessage(InterfaceMessageMap.ReadingValues, ParseReading(response));
                case "OPMFUNC":
                    return ParseOPMFunc(cmdParts, response);
                case "OPMWAV":
                    ParseOPMWave(cmdParts, response);
                    break;
                case "OPMCAL":
                    if (cmdParts.Length == 2 && cmdParts[1] == "EXP_DATE")
                    {
                        DateTime calDate;
                        // If the date does not parse, calDate keeps DateTime.MinValue and is still
                        // sent.
                        DateTime.TryParse(response, CultureInfo.InvariantCulture, DateTimeStyles.None, out calDate);
                        return new InterfaceMessage(InterfaceMessageMap.OPMCalExpDate, calDate);
                    }
                    // The factory calibration steps: "OPMCAL RESISTOR = r value", "OPMCAL UPPER = index",
                    // "OPMCAL WAVELENGTH = nm value" and "OPMCAL UPPER|WAVELENGTH FINISH = result".
                    if (cmdParts.Length == 3 && cmdParts[2] == "FINISH")
                        return new InterfaceMessage(cmdParts[1] == "UPPER" ? InterfaceMessageMap.SendUpperCalComplete : InterfaceMessageMap.SendWaveCalComplete, response);
                    if (cmdParts.Length == 2 && cmdParts[1] == "UPPER")
                        return new InterfaceMessage(InterfaceMessageMap.SendUpperCalCommand, new UpperResistorCalibrationInfo(MiscUtils.TryParseInt(response, 0)));
                    if (cmdParts.Length == 2 && responseParts.Length == 2 && cmdParts[1] == "RESISTOR")
                        return new InterfaceMessage(InterfaceMessageMap.SendCalCommand, new ResistorCalibrationInfo(MiscUtils.TryParseInt(responseParts[0], 0), MiscUtils.TryParseDouble(responseParts[1], 0)));
                    if (cmdParts.Length == 2 && responseParts.Length == 2 && cmdParts[1] == "WAVELENGTH")
                        return new InterfaceMessage(InterfaceMessageMap.SendWaveCalCommand, new WavelengthCalibrationInfo(MiscUtils.TryParseInt(responseParts[0], 0), MiscUtils.TryParseDouble(responseParts[1], 0)));
                    break;
                case "CONNECTOR":
                    // The whole original reply is tokenized again with the quote-aware pattern so
                    // quoted names stay in one piece.
                    return ParseConnectorCommands(msg.OriginalString);
                case "PROFILE":
                    return ParseProfleCommands(msg.OriginalString);
                case "IMGSTORE":
                    return ParseImageStoreCommands(cmdParts, response);
                case "OPMTYPE":
                    return new InterfaceMessage(InterfaceMessageMap.OPMType, (OPMType)Enum.Parse(typeof(OPMType), response, true));
                case "TST":
                    // STARTED begins a new package; any other reply finishes the package in
                    // progress with its images and the reply read as a TestErrorCode, 0 if not a
                    // number. With no package in progress nothing is raised.
                    if ("STARTED".EqualsIgnoreCase(response))
                    {
                        InitImportPackage();
                        return new InterfaceMessage(InterfaceMessageMap.TestStarted);
                    }
                    else if (_curImportPackage != null)
                    {
                        PopulateImportPackageWithImages();
                        _curImportPackage.TestErrorCode = (TestErrorCode)MiscUtils.TryParseInt(response, 0);

                        var testFinished = new InterfaceMessage(InterfaceMessageMap.TestFinished, _curImportPackage);
                        // The package is dropped only after the message holding it has been built,
                        // so the message keeps the finished package while the field is cleared for
                        // the next test.
                        DisposeImportPackage();
                        return testFinished;
                    }
                    break;
                case "MINCENTRATIONUM":
                    return new InterfaceMessage(InterfaceMessageMap.MinCentrationUM, MiscUtils.TryParseInt(response, -1));
                case "OVERLAYMODE":
                    OverlayMode mode = OverlayMode.None;
                    if (response == "RINGS")
                    {
                        mode = OverlayMode.Rings;
                    }
                    else if (response == "RINGS+TABLE")
                    {
                        mode = OverlayMode.RingsAndTable;
                    }
                    return new InterfaceMessage(InterfaceMessageMap.TestedImageOverlays, mode);
                case "SAVE":
                    // "0" and "1" both mean the save has ended; the value itself is not passed on.
                    switch (response)
                    {
                        case "STARTED":
                            return new InterfaceMessage(InterfaceMessageMap.SaveStarted);
                        case "0":
                        case "1":
                            return new InterfaceMessage(InterfaceMessageMap.SaveFinished);
                        case "BUTTONPRESSED":
                            return new InterfaceMessage(InterfaceMessageMap.SaveButtonPressed);
                    }
                    break;
                case "CAP":
                    switch (response)
                    {
                        case "STARTED":
                            return new InterfaceMessage(InterfaceMessageMap.CaptureStarted);
                        case "0":
                        case "1":
                            return new InterfaceMessage(InterfaceMessageMap.CaptureFinished);
                    }
                    break;
                case "POWER":
                    return new InterfaceMessage(InterfaceMessageMap.Power);
                case "SHOWCENTERINGLIMIT":
                    return new InterfaceMessage(InterfaceMessageMap.ShowCenteringLimit, response.EqualsIgnoreCase("ON"));
                case "USBSTATUS":
                    // Two entries are always sent; they are filled only when at least two parts
                    // come back, otherwise they keep their default values.
                    HardwareID[] hwIds = new HardwareID[2];
                    if (responseParts.Length >= 2)
                    {
                        HardwareID.TryParse(responseParts[0], ref hwIds[0]);
                        HardwareID.TryParse(responseParts[1], ref hwIds[1]);
                    }
                    return new InterfaceMessage(InterfaceMessageMap.USBStatus, hwIds);
                case "BATTERY":
                    if (cmdParts.Length > 1)
                    {
                        switch (cmdParts[1])
                        {
                            case "LEVEL":
                                int percent;
                                // The percentage is parsed with the current culture, the voltage
                                // with the invariant one.
                                if (int.TryParse(responseParts[0], out percent))
                                {
                                    return new InterfaceMessage(InterfaceMessageMap.BatteryLevel, percent);
                                }
                                break;
                            case "VOLTS":
                                double volts;
                                if (double.TryParse(responseParts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out volts))
                                {
                                    return new InterfaceMessage(InterfaceMessageMap.BatteryLevelVolts, volts);
                                }
                                break;
                            case "CHARGESTATE":
                                BatteryChargeState chargeState;
                                // Slashes are removed before the case-insensitive match, so a
                                // reply "A/B" is matched as member "AB"; an unknown word raises
                                // nothing.
                                if ((response != null) && (Enum.TryParse(response.Replace("/", ""), true, out chargeState)))
                                {
                                    return new InterfaceMessage(InterfaceMessageMap.BatteryChargeState, chargeState);
                                }
                                break;
                            case "HEALTH":
                                BatteryHealth health;
                                // Both slashes and underscores are removed before matching, so
                                // "A_B" and "A/B" both match "AB".
                                if ((response != null) && (Enum.TryParse(response.Replace("/", "").Replace("_", ""), true, out health)))
                                {
                                    return new InterfaceMessage(InterfaceMessageMap.BatteryHealth, health);
                                }
                                break;
                        }
                    }
                    break;
                case "TIMEOUT":
                    if (cmdParts.Length > 2)
                    {
                        AutoOffTime? time = null;

                        // An unknown time word leaves time null, and the message is still raised
                        // with a null payload.
                        switch (response)
                        {
                            case "NEVER":
                                time = AutoOffTime.Never;
                                break;
                            case "1MIN":
                                time = AutoOffTime.OneMin;
                                break;
                            case "5MIN":
                                time = AutoOffTime.FiveMin;
                                break;
                            case "10MIN":
                                time = AutoOffTime.TenMin;
                                break;
                            case "30MIN":
                                time = AutoOffTime.ThirtyMin;
                                break;
                            default:
                                // AutoOffTime does not exists, this will cause the udpater dropdown to to display the placeholder "Select one"
                                break;
                        }
                        string type;
                        switch (cmdParts[1] + " " + cmdParts[2]) // cmpParts array has Length 3 -> [0] "TIMEOUT", [1] "power|0", [2] "auto-off|screensaver"
                        {
                            case "0 AUTOOFF":
                                type = InterfaceMessageMap.AutoOff_OnBattery;
                                break;
                            case "1 AUTOOFF":
                                type = InterfaceMessageMap.AutoOff_OnPower;
                                break;
                            case "0 SCREENSAVER":
                                type = InterfaceMessageMap.Screensaver_OnBattery;
                                break;
                            case "1 SCREENSAVER":
                                type = InterfaceMessageMap.Screensaver_OnPower;
                                break;
                            default:
                                // A source or kind other than 0/1 with AUTOOFF/SCREENSAVER raises
                                // nothing.
                                return null;
                        }
                        return new InterfaceMessage(type, time);
                    }
                    break;
                case "OPMCXNSTATUS":
                    return new InterfaceMessage(InterfaceMessageMap.IsOPMConnected, MiscUtils.TryParseBool(response, false));
                case "AFCOUNT":
                    return new InterfaceMessage(InterfaceMessageMap.AutoFocusCount, MiscUtils.TryParseInt(response, 0));
                case "STEPCOUNT":
                    // The step count is read as a long, with 0 for text that does not parse.
                    return new InterfaceMessage(InterfaceMessageMap.FocusMotorStepCount, MiscUtils.TryParseLong(response, 0));
                case "CHAMFERVIEW":
                    if (cmdParts.Length > 1)
                    {
                        if (cmdParts[1] == "OFFSET")
                            return new InterfaceMessage(InterfaceMessageMap.ChamferFocusOffset, MiscUtils.TryParseInt(response, 0));
                    }
                    break;
            }
            // Every reply not matched above, and every case that breaks out of the switch, ends
            // here with no message.
            return null;
        }

        #endregion

        #region Parse VideoFrames

        void ProcessVideoFrame(byte[] data)
        {
            // Frames shorter than 16 bytes cannot hold the 14-byte header and any pixels, and are
            // dropped along with every frame while video processing is turned off.
            if (data.Length < 16 || !_processVideoFrames)
                return;

            VideoImage frame = CreateVideoFrame(data);
            if (frame != null)
            {
                // CreateVideoFrame returns only frames whose GoodPixels equal Width*Height, so
                // every frame that reaches here is raised.
                if (frame.GoodPixels == frame.Width * frame.Height)
                {
                    InterfaceMessage msg = new InterfaceMessage(InterfaceMessageMap.VideoFrame, frame);
                    RaiseInterfaceMessageReceived(msg);
                }
            }
        }

        /// <summary>
        /// LCD frames share the ProcessVideoFrames gate with live video; decoding is in
        /// CreateLCDFrame.
        /// </summary>
        void ProcessLCDMessage(byte[] data)
        {
            if (data.Length < 16 || !_processVideoFrames)
                return;

            VideoImage frame = CreateLCDFrame(data);
            if (frame != null)
            {
                if (frame.GoodPixels == frame.Width * frame.Height)
                {
                    InterfaceMessage msg = new InterfaceMessage(InterfaceMessageMap.LCDFrame, frame);
                    RaiseInterfaceMessageReceived(msg);
                }
            }
        }

        /// <summary>
        /// Static, so it applies to every instance; when true each still image keeps a copy of its
        /// raw bytes in OriginalBytes.
        /// </summary>
        public static bool IsDFGEnabled { get; set; }

        /// <summary>
        /// Still images ignore the ProcessVideoFrames gate. They are decoded like video frames, may
        /// carry a trailing focus value, join the current import package when one is collecting,
        /// and are raised as StillImageCapture.
        /// </summary>
        void ProcessStillImage(byte[] data)
        {
            if (data.Length < 16)
                return;
            VideoImage frame = CreateVideoFrame(data);
            if (frame == null)
                return;
            if (IsDFGEnabled) frame.OriginalBytes = data.ToArray();

            // Has high water mark appended?
            if ((14 + frame.Image.Length + 1) < data.Length)
            {
                int valLoc = 14 + frame.Image.Length;
                frame.StillImageRawFocus = (uint)(data[valLoc + 0] + (data[valLoc + 1] << 8));
            }

            if (frame != null)
            {
                if (frame.GoodPixels == frame.Width * frame.Height)
                {
                    // Stills arriving outside a test or import are still raised, but not kept.
                    if (_curImportImageArray != null)
                    {
                        _curImportImageArray.Add(frame);
                    }

                    InterfaceMessage msg = new InterfaceMessage(InterfaceMessageMap.StillImageCapture, frame);

                    RaiseInterfaceMessageReceived(msg);
                }
            }
        }

        #endregion

        #region Power Meter Data

        /// <summary>
        /// Frame layout: three little-endian 16-bit fields (version, maximum record length, record
        /// count) then text records one per line from byte 6; e.g. bytes 0x03 0x00 give a count of
        /// 3. Every line read is parsed, whatever the count field says.
        /// </summary>
        private void ProcessPowerMeterData(byte[] data)
        {
            if (data.Length < 16)
                return;

            StoredOPMData storedData = new StoredOPMData();
            storedData.Version = (uint)(data[0] + (data[1] << 8));
            storedData.MaxRecordLen = (uint)(data[2] + (data[3] << 8));
            storedData.NumRecords = (uint)(data[4] + (data[5] << 8));

            List<string> records = new List<string>();
            using (MemoryStream stream = new MemoryStream(data))
            {
                // The stream covers the whole array; seeking past the six header bytes makes the
                // reader start at the first record, using its default UTF-8 decoding.
                stream.Seek(6, SeekOrigin.Begin);
                StreamReader reader = new StreamReader(stream);
                while (reader.Peek() >= 0)
                    records.Add(reader.ReadLine());
            }
            storedData.ParseRecords(records);

            // The data is attached to a package in progress and also raised on its own, so both
            // the import result and live listeners get it.
            if (_curImportPackage != null)
            {
                _curImportPackage.LinkedOPMData = storedData;
            }

            InterfaceMessage msg = new InterfaceMessage(InterfaceMessageMap.LoadOPMData, storedData);
            RaiseInterfaceMessageReceived(msg);
        }

        #endregion

        #region File Parsers

        private bool gettingDir;

        /// <summary>
        /// Frame layout: byte 0 is the file type, bytes 1 to 13 hold a NUL-padded name, and the
        /// contents start at byte 14. A name "A.TXT" followed by NULs is cut at the first NUL.
        /// Which message is raised depends on the type byte; metadata only goes into the import
        /// package.
        /// </summary>
        private void ProcessFileMessage(byte[] data)
        {
            if (data.Length < 16)
                return;

            const byte ProfileFile = 0x50;
            const byte SaveCameraBuffer = 0x43;
            const byte FileData = 0x4c;

            // Image storage types
            const byte ImageStoreDirectory = 0x44;
            const byte ImageStoreGroupDirectory = 0x47;

            const byte ImageStoreLowMagImg = 0x61;
            const byte ImageStoreHighMagImg = 0x62;
            const byte ImageStoreTestResultsPass = 0x63;
            const byte ImageStoreTestResultsFail = 0x64;
            const byte ImageStoreMetaData = 0x65;
            const byte ImageStoreLowFeatures = 0x66;
            const byte ImageStoreHighFeatures = 0x67;

            const byte ConnectorFile = 0x70;
            const byte ConnectorImage = 0x4b;
            
            SmartFiberFile sfFile = new SmartFiberFile();

            // Status is always Success for a file that arrives as a frame; failures come back as
            // text replies handled by the profile, connector and image-store parsers.
            sfFile.Status = SmartFiberFileStatus.Success;
            sfFile.Type = data[0];
            string name = System.Text.Encoding.UTF8.GetString(data, 1, 13);
            sfFile.Name = name.Substring(0, name.IndexOf('\0'));
            sfFile.Data = new byte[data.Length - 14];

            // Copies everything after the 14-byte header, so a 100-byte frame yields 86 bytes of
            // contents.
            for (int i = 0, j = 14; i < sfFile.Data.Length; i++, j++)
                sfFile.Data[i] = data[j];

            InterfaceMessage iMessage = null;

            switch (data[0])
            {
                case ConnectorFile:
                    iMessage = new InterfaceMessage(InterfaceMessageMap.ConnectorGet, sfFile);
                    break;
                case ProfileFile:
                    iMessage = new InterfaceMessage(InterfaceMessageMap.ProfileGet, sfFile);
                    break;
                case ImageStoreDirectory:
                    iMessage = new InterfaceMessage(InterfaceMessageMap.ImportDirectory, sfFile);
                    break;
                case ImageStoreGroupDirectory:
                    iMessage = new InterfaceMessage(InterfaceMessageMap.ImportGroupDirectory, sfFile);
                    break;
                case ImageStoreMetaData:
                    // Metadata can arrive when no package exists; a package is created then, but
                    // without image lists, so PopulateImportPackageWithImages adds no images to
                    // it.
                    if (_curImportPackage == null)
                        _curImportPackage = new ImportedImagePackage();
                    _curImportPackage.RawMetadata = sfFile;
                    break;
                // These image-store types are accepted but nothing is stored or raised for them
                // here.
                case ImageStoreLowMagImg:
                    break;
                case ImageStoreHighMagImg:
                    break;
                case ImageStoreTestResultsPass:
                    break;
                case ImageStoreTestResultsFail:
                    break;
                case ImageStoreLowFeatures:
                    break;
                case ImageStoreHighFeatures:
                    break;
                case SaveCameraBuffer:
                    iMessage = new InterfaceMessage(InterfaceMessageMap.SaveCameraBuffer, sfFile);
                    break;
                case FileData:
                    iMessage = new InterfaceMessage(InterfaceMessageMap.FileGet, sfFile);
                    break;
                case ConnectorImage:
                    // Unlike the other types, the payload is the raw contents rather than the
                    // SmartFiberFile.
                    iMessage = new InterfaceMessage(InterfaceMessageMap.GetConnectorImage, sfFile.Data);
                    break;
                default:
                    break;
            }

            if (iMessage != null)
                RaiseInterfaceMessageReceived(iMessage);
        }

        /// <summary>
        /// Text frames carry two things: directory listing lines, kept while an SDC DIR listing is
        /// open and the text starts with "0:", and RTC lines that update one field of syncDateTime.
        /// Every other text is ignored.
        /// </summary>
        private void ProcessTextMessage(byte[] data)
        {
            String text = System.Text.Encoding.UTF8.GetString(data);
            if (gettingDir && text.StartsWith("0:"))
            {
                _currentDirListing.Add(text);
            }
            char [] splitchar = {' '};
            
            // At most seven parts, with empty ones dropped, so repeated spaces do not shift the
            // positions; the value read below is the fourth part, e.g. "RTC HOUR = 14" sets the
            // hour to 14.
            string[] splitString = text.Split(splitchar, 7, StringSplitOptions.RemoveEmptyEntries); // Length 4 for times only
            if (text.StartsWith("RTC"))
            {
                switch (splitString[1])
                {
                    case "MIN":
                        // Each field is set by rebuilding the DateTime with only that part
                        // changed; the constructor throws for a value out of range, such as minute
                        // 60.
                        syncDateTime = new DateTime(syncDateTime.Year, syncDateTime.Month, syncDateTime.Day, syncDateTime.Hour, MiscUtils.TryParseInt(splitString[3], 0), syncDateTime.Second);
                        break;
                    case "READ":
                        if (splitString[2] == "ERROR")
                        {
                            // A READ ERROR line is only logged; the date held so far is kept.
                            Logger.Error("Unable to read Real time clock data, this unit might need to be serviced.");
                        }
                        break;                        
                    case "DAY":
                            syncDateTime = new DateTime(syncDateTime.Year, syncDateTime.Month, MiscUtils.TryParseInt(splitString[3], 0), syncDateTime.Hour, syncDateTime.Minute, syncDateTime.Second);
                        break;
                    case "SEC":
                        syncDateTime = new DateTime(syncDateTime.Year, syncDateTime.Month, syncDateTime.Day, syncDateTime.Hour, syncDateTime.Minute, MiscUtils.TryParseInt(splitString[3], 0));
                        break;
                    case "HOUR":
                            syncDateTime = new DateTime(syncDateTime.Year, syncDateTime.Month, syncDateTime.Day, MiscUtils.TryParseInt(splitString[3], 0), syncDateTime.Minute, syncDateTime.Second);
                        break;
                    // The day comes last, so the one held until then is kept within the new month.
                    case "YEAR":
                            int year = MiscUtils.TryParseInt(splitString[3], 0);
                            syncDateTime = new DateTime(year, syncDateTime.Month, Math.Min(syncDateTime.Day, DateTime.DaysInMonth(year, syncDateTime.Month)), syncDateTime.Hour, syncDateTime.Minute, syncDateTime.Second);
                        break;
                    case "MONTH":
                            int month = MiscUtils.TryParseInt(splitString[3], 0);
                            // The held day is cut to fit the new month: with day 31 held, month 4
                            // (30 days) gives day 30, and the DAY line that comes after then sets
                            // the real day.
                            syncDateTime = new DateTime(syncDateTime.Year, month, Math.Min(syncDateTime.Day, DateTime.DaysInMonth(syncDateTime.Year, month)), syncDateTime.Hour, syncDateTime.Minute, syncDateTime.Second);
                        break;                        
                }
            }
        }

        /// <summary>
        /// The report text is stored in any package in progress and raised as InspectionResult. For
        /// the four SCFDeviceType members listed, the report also ends the test: the package is
        /// completed with Success and raised as TestFinished after the result; other device types
        /// end the test on the TST reply instead.
        /// </summary>
        private void ProcessInspectionReport(byte[] data)
        {
            String inspectionText = System.Text.Encoding.UTF8.GetString(data);

            if (_curImportPackage != null)
                _curImportPackage.TestResultXML = inspectionText;

            InterfaceMessage iMessage = new InterfaceMessage(InterfaceMessageMap.InspectionResult, inspectionText);
            RaiseInterfaceMessageReceived(iMessage);
            switch (_binaryMsgStream.DeviceType)
            {
                case SCFDeviceType.Dolphin:
                case SCFDeviceType.Bufeo:
                case SCFDeviceType.Boto:
                case SCFDeviceType.Chum:
                    if (_curImportPackage != null)
                    {
                        PopulateImportPackageWithImages();
                        _curImportPackage.TestErrorCode = TestErrorCode.Success;

                        var msg = new InterfaceMessage(InterfaceMessageMap.TestFinished, _curImportPackage);
                        DisposeImportPackage();
                        RaiseInterfaceMessageReceived(msg);
                    }
                    break;
            }
        }

        /// <summary>
        /// Feature maps follow the same path as stills: decoded, kept in the package's feature list
        /// while one is collecting, and raised.
        /// </summary>
        private void ProcessFeatureMap(byte[] data)
        {
            if (data.Length < 16)
                return;

            VideoImage featureMap = CreateFeatureMap(data);
            if (featureMap != null)
            {
                if (featureMap.GoodPixels == featureMap.Width * featureMap.Height)
                {
                    if (_curImportFeatureArray != null)
                    {
                        _curImportFeatureArray.Add(featureMap);
                    }

                    InterfaceMessage msg = new InterfaceMessage(InterfaceMessageMap.FeatureMap, featureMap);
                    RaiseInterfaceMessageReceived(msg);
                }
            }
        }

        /// <summary>
        /// Decodes a lossy, Fibonacci-coded 8-bit image into dst, one byte per pixel in order;
        /// returns 0, or -1, -2 or -3 as listed below. Bits are held in a 32-bit buffer aligned at
        /// the top. Each row starts with a raw 7-bit value that is doubled; every later pixel is a
        /// variable-length code ending in two consecutive 1 bits that gives an even step from the
        /// previous value. dst must hold at least width*height bytes.
        /// </summary>
        public static int Fibonacci_Decode(byte[] dst, byte[] src, int srcOffset, int srcLen, int width, int height)
        {
            // returns -1 if src is null
            // returns -2 if width and/or height <= 0
            // returns -3 if the data is corrupt - decode of LL input exceeds 12 bits for the run length.
            uint[] fibonacci = { 1, 2, 3, 5, 8, 13, 21, 34, 55, 89, 144, 233 };
            if ((dst == null) || (src == null))
                return -1;
            if ((width <= 0) || (height <= 0))
                return -2;

            int num_pixels = width * height;
            int num_pel_row = width;
            int rowRemaining = 0;
            int i0 = srcOffset;

            int dp = 0;
            int pv = 0;
            uint bits = 0;
            int bitCount = 0;

            while (num_pixels != 0)
            {
                while (bitCount <= 24 && i0 < srcLen) // srcLen is originally xbytes after reading from the xbytes variable in pipeline method
                {
                    uint nextByte = src[i0++];
                    // The new byte is placed just below the bits already held: with bitCount 0 it
                    // fills bits 31..24, with bitCount 7 it fills bits 24..17.
                    bits |= nextByte << (24 - bitCount);
                    bitCount += 8;
                }

                if (rowRemaining == 0)
                {
                    // The top 7 bits doubled, so bits 0110010 (50) give a first pixel of 100; only
                    // even values can start a row.
                    pv = 2 * (int)((bits >> 25) & 0xFF);
                    dst[dp++] = (byte)pv;
                    bits <<= 7;
                    bitCount -= 7;
                    num_pixels -= 1;
                    rowRemaining = num_pel_row - 1;
                }
                else
                {
                    uint bit;
                    uint bts = 0;
                    int len_a = 0;
                    int nextPv;
                    int n = 0;
                    int m, flip;

                    // Scans from the top bit. Each 1 bit that does not end the code adds the
                    // Fibonacci number for its position (1, 2, 3, 5, ...) to len_a; a 1 bit right
                    // after another 1 bit ends the code.
                    while (n < bitCount)
                    {
                        n++;
                        bit = bits & (0x80000000 >> (n - 1));
                        bts |= bit;
                        if (bit != 0)
                        {
                            if (n > 1 && ((bts >> (32 - n)) & 0x03) == 0x03)
                            {
                                // Odd lengths give a step of len_a-1 and even ones -len_a. From pv
                                // 100: "11" (len 1) gives step 0 and pixel 100; "0011" (len 3)
                                // gives step +2; "011" (len 2) gives -2; "1011" (len 4) gives -4.
                                if ((len_a & 1) != 0)
                                {
                                    flip = len_a - 1;
                                }
                                else
                                {
                                    flip = -len_a;
                                }

                                m = pv + flip;
                                nextPv = m;

                                if (Math.Abs(flip) == 2)
                                {
                                    // For a step of ±2 the pixel written is the midpoint, while
                                    // the running value still moves the full step: from 100,
                                    // "0011" writes 101 and the next pixel starts from 102.
                                    m = (pv + m) / 2;
                                }

                                pv = nextPv;
                                dst[dp++] = (byte)m;

                                // The code just read is shifted out; at the end of a row the loop
                                // stops and any bits left stay in the buffer, so the next row's
                                // raw 7-bit value is read right after them.
                                bits <<= n;

                                num_pixels--;
                                bitCount -= n;
                                rowRemaining--;
                                if (rowRemaining == 0)
                                    break;

                                n = 0;
                                bts = 0;
                                len_a = 0;
                            }
                            else
                            {
                                // A code still going after 12 bits is longer than the table allows
                                // and the data is reported as corrupt.
                                if (n > 12)
                                {
                                    return -3;
                                }
                                else
                                {
                                    len_a = len_a + (int)fibonacci[n - 1];
                                }
                            }
                        }
                    }

                    // Reached with the row unfinished when no code ends in the bits held: corrupt, or cut short with no bytes left to read
                    if ((bitCount > 24 || i0 >= srcLen) && rowRemaining > 0)
                    {
                        return -3;
                    }
                }
            }

            // Any 1 bit left after the last pixel means the stream and the image size disagree.
            if (bits != 0)
                return -3;

            return 0;
        }

        /// <summary>
        /// Decodes a lossless, Fibonacci-coded 8-bit image into dst in the same bit layout as
        /// Fibonacci_Decode, with three differences: a row starts with a full 8-bit value, codes
        /// may be up to 14 bits long, and the steps are single units alternating in sign, so every
        /// value can be reproduced. Returns 0, -1, -2 or -3 as in the lossy decoder.
        /// </summary>
        public static int Fibonacci_Decode_Lossless(byte[] dst, byte[] src, int srcOffset, int srcLen, int width, int height)
        {
            // returns -1 if src is null
            // returns -2 if width and/or height <= 0
            uint[] fibonacci = { 1, 2, 3, 5, 8, 13, 21, 34, 55, 89, 144, 233, 377, 610 };
            if ((dst == null) || (src == null))
                return -1;
            if ((width <= 0) || (height <= 0))
                return -2;

            int num_pixels = width * height;
            int num_pel_row = width;
            int rowRemaining = 0;
            int i0 = srcOffset;

            int dp = 0;
            int pv = 0;
            uint bits = 0;
            int bitCount = 0;

            while (num_pixels != 0)
            {
                while (bitCount <= 24 && i0 < srcLen) // srcLen is originally xbytes after reading from the xbytes variable in pipeline method
                {
                    uint nextByte = src[i0++];
                    bits |= nextByte << (24 - bitCount);
                    bitCount += 8;
                }

                if (rowRemaining == 0)
                {
                    // The top 8 bits are the row's first pixel as they are, e.g. 0xC8 gives 200.
                    pv = (int)((bits >> 24) & 0xFF);
                    dst[dp++] = (byte)pv;
                    bits <<= 8;
                    bitCount -= 8;
                    num_pixels -= 1;
                    rowRemaining = num_pel_row - 1;
                }
                else
                {
                    uint bit;
                    uint bts = 0;
                    int len_a = 0;
                    int n = 0;
                    int m, flip;

                    while (n < bitCount)
                    {
                        n++;
                        bit = bits & (0x80000000 >> (n - 1));
                        bts |= bit;
                        if (bit != 0)
                        {
                            if (n > 1 && ((bts >> (32 - n)) & 0x03) == 0x03)
                            {
                                //Slight dif compared to the lossy, decrement once here
                                len_a--;

                                // After the decrement the lengths 0, 1, 2, 3, 4 map to steps 0,
                                // -1, +1, -2, +2: "11" gives 0, "011" gives -1, "0011" gives +1,
                                // "1011" gives -2.
                                if (len_a % 2 == 1)
                                    flip = (len_a + 1) / -2;
                                else
                                    flip = len_a / 2;

                                m = pv + flip;
                                pv = m;
                                // The byte written wraps modulo 256 while pv keeps the running
                                // int, so the next step is taken from the unwrapped value.
                                dst[dp++] = (byte)m;

                                bits <<= n;

                                num_pixels--;
                                bitCount -= n;
                                rowRemaining--;
                                if (rowRemaining == 0)
                                    break;

                                n = 0;
                                bts = 0;
                                len_a = 0;
                            }
                            else
                            {
                                // Codes longer than the 14-entry table mean corrupt data.
                                if (n > 14)
                                {
                                    return -3;
                                }
                                else
                                {
                                    len_a = len_a + (int)fibonacci[n - 1];
                                }
                            }
                        }
                    }

                    // Reached with the row unfinished when no code ends in the bits held: corrupt, or cut short with no bytes left to read
                    if ((bitCount > 24 || i0 >= srcLen) && rowRemaining > 0)
                    {
                        return -3;
                    }
                }
            }

            if (bits != 0)
                return -3;

            return 0;
        }

        /// <summary>
        /// Static and off unless set; when on, four bytes of each video frame returned are set to 0
        /// or 255 by even or odd sequence ID, so consecutive frames can be told apart on screen.
        /// </summary>
        public static bool EnableFrameFlicker { get; set; }

        /// <summary>
        /// Byte 1 of an image header is either the bytes per pixel or one of these markers; a
        /// marker's low nibble holds the pixel size, so 0xC1 and 0x81 mean 1 byte and 0xA2 means 2
        /// bytes.
        /// </summary>
        private enum CompressionType
        {
            None = 0,
            // colors.Length indicates Fibanocci compression instead of None
            Fib_Lossy = 0xC1, // and lossy.
            Fib_Lossless = 0x81, // and lossless  
            RLE = 0xA2, // Run length encoding 
        }

        /// <summary>
        /// LCD frames have an 8-byte header of 32-bit little-endian width and height, followed by 4
        /// bytes per pixel row by row. A 2x2 frame therefore needs 8 + 16 = 24 bytes; sizes that do
        /// not fit the message, or are not positive, give null.
        /// </summary>
        public static VideoImage CreateLCDFrame(byte[] message)
        {
            if (message.Length < 16)
                return null;

            int pxSize = 4;
            int colWidth = message[0 + 0] + (message[0 + 1] << 8) + (message[0 + 2] << 16) + (message[0 + 3] << 24);
            int rowHeight = message[4 + 0] + (message[4 + 1] << 8) + (message[4 + 2] << 16) + (message[4 + 3] << 24);

            // The product is taken as a long so a large width times height cannot overflow int and
            // slip past the length check.
            if (colWidth <= 0 || rowHeight <= 0 || 8 + (long)colWidth * rowHeight * pxSize > message.Length)
                return null;

            int pxCount = colWidth * rowHeight;

            VideoImage frame = new VideoImage(colWidth, rowHeight, pxSize);

            if (pxCount == 0)
                return null;

            // Rows in the image are padded to a multiple of 4 pixels: width 6 gives a stride of 8,
            // width 8 stays 8; the source rows are packed without padding.
            int rowWidth = ((colWidth % 4) == 0) ? colWidth : colWidth + (4 - (colWidth % 4));

            for (int i = 0; i < rowHeight; i++)
            {
                Array.Copy(message, 8 + (i * colWidth) * pxSize, frame.Image, (i * rowWidth) * pxSize, colWidth * pxSize);
            }

            frame.GoodPixels += pxCount;

            return frame;
        }

        /// <summary>
        /// Builds a VideoImage from a video or still frame. The 14-byte header holds: byte 0
        /// sequence ID, byte 1 pixel size or compression marker, then 16-bit little-endian width
        /// and height, focus quality and high-water mark bytes, nm per pixel, and fiber centre X
        /// and Y. Pixels are copied raw or Fibonacci-decoded. Returns null for sizes out of range,
        /// failed decoding or any exception, which is logged.
        /// </summary>
        public static VideoImage CreateVideoFrame(byte[] message)
        {
            try
            {
                byte sequenceID = message[0];

                int pxSize = message[1];
                CompressionType compressionType = CompressionType.None;

                // Only the two Fibonacci markers are recognised here; any other value of byte 1 is
                // taken directly as the bytes per pixel.
                if (pxSize == (int)CompressionType.Fib_Lossy)
                {
                    compressionType = CompressionType.Fib_Lossy;
                }
                else if (pxSize == (int)CompressionType.Fib_Lossless)
                {
                    compressionType = CompressionType.Fib_Lossless;
                }

                if (compressionType != CompressionType.None)
                {
                    pxSize &= 0xF;
                }

                int colWidth = message[2 + 0] + (message[2 + 1] << 8);
                int rowHeight = message[4 + 0] + (message[4 + 1] << 8);
                int pxCount = colWidth * rowHeight;

                // Zero width or height and sizes over 1280 are logged as corrupt and give null.
                if (pxCount > 0 && colWidth <= 1280 && rowHeight <= 1280)
                {
                    uint focusQuality = message[6];
                    uint focusHighWaterMark = message[7];
                    uint nmPx = (uint)(message[8] + (message[9] << 8));
                    uint fcX = (uint)(message[10] + (message[11] << 8));
                    uint fcY = (uint)(message[12] + (message[13] << 8));

                    // Process data

                    VideoImage frame = new VideoImage(colWidth, rowHeight, pxSize);
                    frame.SequenceID = sequenceID;
                    frame.FocusQuality = focusQuality;
                    frame.FocusHighWaterMark = focusHighWaterMark;
                    frame.NMPerPixel = nmPx;
                    frame.FiberCenterX = fcX;
                    frame.FiberCenterY = fcY;
                    frame.OriginalMessageLength = message.Length;
                    if (compressionType == CompressionType.None)
                    {
                        int rowWidth = ((colWidth % 4) == 0) ? colWidth : colWidth + (4 - (colWidth % 4));

                        for (int i = 0; i < rowHeight; i++)
                        {
                            // Row i is read from 14 + i*width*pxSize and written at
                            // i*stride*pxSize; with width 6 and 1-byte pixels, row 2 is read from
                            // byte 26 and written at 16. A message too short for the copy makes
                            // Array.Copy throw, which the catch below turns into null.
                            Array.Copy(message, 14 + (i * colWidth) * pxSize, frame.Image, i * rowWidth * pxSize, colWidth * pxSize);
                        }
                    }
                    else if (compressionType == CompressionType.Fib_Lossless)
                    {
                        int offset = 14;
                        // Both decoders read up to message.Length, so any trailing bytes after the
                        // coded pixels, such as the focus value of a still, are part of what they
                        // scan.
                        if (Fibonacci_Decode_Lossless(frame.Image, message, offset, message.Length, colWidth, rowHeight) != 0)
                            return null;
                    }
                    else if (compressionType == CompressionType.Fib_Lossy)
                    {
                        int offset = 14;
                        if (Fibonacci_Decode(frame.Image, message, offset, message.Length, colWidth, rowHeight) != 0)
                            return null;
                    }

                    frame.GoodPixels += pxCount;
                    // Only frames whose pixel count matches their size are returned; anything else
                    // ends in null.
                    if (frame.GoodPixels == frame.Width * frame.Height)
                    {
                        if (EnableFrameFlicker)
                        {
                            byte b = (sequenceID % 2 == 0) ? (byte)00 : (byte)255;
                            // With 1-byte pixels and rows not padded, these are pixels 4 and 5 of
                            // rows 4 and 5.
                            frame.Image[colWidth * 4 + 4 + 0] = b;
                            frame.Image[colWidth * 4 + 5 + 0] = b;

                            frame.Image[colWidth * 5 + 4 + 0] = b;
                            frame.Image[colWidth * 5 + 5 + 0] = b;
                        }
                        return frame;
                    }
                }
                else
                {
                    Logger.Debug("Corrupt video frame received, size {0}/{1} {2} ", colWidth, rowHeight, pxSize);
                }
            }
            catch (Exception e)
            {
                Logger.Error("", e);
            }
            return null;
        }

        /// <summary>
        /// Builds a VideoImage from a feature-map frame with the same 14-byte header as video
        /// frames; pixels are run-length coded when byte 1 is the RLE marker, raw otherwise. Unlike
        /// CreateVideoFrame there is no catch, so callers must pass at least 14 bytes, which
        /// ProcessFeatureMap checks.
        /// </summary>
        public static VideoImage CreateFeatureMap(byte[] msg)
        {
            VideoImage featureMap = null;

            byte sequenceID = msg[0];
            int pxSize = msg[1];
            int colWidth = msg[2 + 0] + (msg[2 + 1] << 8);
            int rowHeight = msg[4 + 0] + (msg[4 + 1] << 8);
            int pxCount = colWidth * rowHeight;

            uint focusQuality = msg[6];
            uint focusHighWaterMark = msg[7];
            uint nmPx = (uint)(msg[8] + (msg[9] << 8));
            uint fcX = (uint)(msg[10] + (msg[11] << 8));
            uint fcY = (uint)(msg[12] + (msg[13] << 8));

            CompressionType compressionType = CompressionType.None;

            if (pxSize == (int)CompressionType.RLE)
            {
                compressionType = CompressionType.RLE;
            }

            if (compressionType != CompressionType.None)
            {
                pxSize &= 0xF;
            }
            else if (colWidth == 640 && rowHeight == 480 && (colWidth * rowHeight * 2) == msg.Length - 14)
            {
                pxSize = 2;
            }

            if (colWidth > 2000 || colWidth < 0 || rowHeight > 2000 || rowHeight < 0)
                return null;

            // The raw copy below needs the whole payload; run-length data is not checked here
            // because its decoder stops at the ends of both buffers.
            if (compressionType == CompressionType.None && 14 + (long)pxCount * pxSize > msg.Length)
                return null;

            // Process data
            featureMap = new VideoImage(colWidth, rowHeight, pxSize);
            featureMap.SequenceID = sequenceID;
            featureMap.NMPerPixel = nmPx;

            if (pxCount == 0)
                return null;

            if (compressionType == CompressionType.RLE)
            {
                int offset = 14;
                // The decoder's return value is not checked; any part of the image it does not
                // reach keeps its initial contents.
                Runlength_Decode(featureMap.Image, msg, offset);
            }
            else if (compressionType == CompressionType.None)
            {
                int rowWidth = ((colWidth % 4) == 0) ? colWidth : colWidth + (4 - (colWidth % 4));

                for (int i = 0; i < rowHeight; i++)
                {
                    Array.Copy(msg, 14 + (i * colWidth) * pxSize, featureMap.Image, i * rowWidth * pxSize, colWidth * pxSize);
                }
            }

            featureMap.GoodPixels += pxCount;

            if (featureMap.GoodPixels == featureMap.Width * featureMap.Height)
                return featureMap;

            return null;
        }

        /// <summary>
        /// Expands 4-byte records, each two pixel bytes followed by a 16-bit little-endian count,
        /// into repeated byte pairs in dst. The record 0x10 0x20 0x03 0x00 writes 10 20 10 20 10
        /// 20. Decoding stops at the end of dst or when fewer than four source bytes remain, and
        /// the result is 0 unless a buffer is null.
        /// </summary>
        public static int Runlength_Decode(byte[] dst, byte[] src, int srcOffset)
        {
            // returns -1 if src is null

            if ((src == null) || (dst == null))
                return -1;
            byte rx1, gb1;
            uint count;
            int i0 = srcOffset;  // as in, offset -all- the pixels by 14 first to skip over the header
            int pos_dst = 0;
                // Runs only while a full 4-byte record remains; 1 to 3 trailing bytes are ignored.
                while (i0  < (src.Length-3)) 
                    {
                        rx1 = src[i0 + 0];  
                        gb1 = src[i0 + 1];
                        count = (uint)src[i0 + 2] & 0xFF;  //cast as uint to perform bitwise ops
                        count += ((uint)src[i0 + 3] << 8) & 0xFF00;  //cast as uint to perform bitwise ops
                        i0 = i0 + 4;
                        while (count-- > 0 && pos_dst < dst.Length)
                            {
                                dst[pos_dst++] = rx1;
                                dst[pos_dst++] = gb1;
                            } 
                    }
            return 0;
        }

        /// <summary>
        /// Turning this off drops live video and LCD frames in their handlers; stills and feature
        /// maps still come through.
        /// </summary>
        public bool ProcessVideoFrames
        {
            get { return _processVideoFrames; }
            set { _processVideoFrames = value; }
        }

        #endregion

        #region Parse Calibration

        /// <summary>
        /// Applies one "CAL slot PARAM" reply to the calibration for that slot, creating it on
        /// first sight; e.g. "CAL 2 GAIN" with reply "4" sets Gain 4 on slot 2. A slot that does
        /// not parse becomes 0. The object returned is the one kept in the dictionary, so each
        /// update message carries that shared instance.
        /// </summary>
        StoredCalibration ParseCalParams(string[] cmdParts, string response)
        {
            StoredCalibration cal = null;
            if (cmdParts.Length >= 3)
            {
                int mem = MiscUtils.TryParseInt(cmdParts[1], 0);
                if (!_deviceCalibrations.ContainsKey(mem))
                    _deviceCalibrations[mem] = new StoredCalibration();
                cal = _deviceCalibrations[mem];
                cal.MemorySlot = mem;

                switch (cmdParts[2])
                {
                    case "ACTIVE":
                        cal.Active = (response == "ON");
                        break;
                    case "UMPERPIXEL":
                        cal.UMPP = MiscUtils.TryParseDouble(response, 0);
                        break;
                    case "LOWMAGEXPLIVE":
                        cal.LowMagExpLive = MiscUtils.TryParseDouble(response, 0);
                        break;
                    case "LOWMAGEXPSTILL":
                        cal.LowMagExpStill = MiscUtils.TryParseDouble(response, 0);
                        break;
                    case "HIGHMAGEXPLIVE":
                        cal.HighMagExpLive = MiscUtils.TryParseDouble(response, 0);
                        break;
                    case "HIGHMAGEXPSTILL":
                        cal.HighMagExpStill = MiscUtils.TryParseDouble(response, 0);
                        break;
                    case "GAIN":
                        cal.Gain = MiscUtils.TryParseInt(response, 0);
                        break;
                    case "NAME":
                        // A name reply "3|\"Fiber A\"" gives "Fiber A"; without exactly one '|'
                        // the whole reply is used, with quotes removed.
                        char[] splitchar = { '|' };
                        string[] nameTemp = response.Split(splitchar);
                        if (nameTemp.Length == 2)
                            cal.Name = nameTemp[1].Replace("\"", String.Empty);
                        else
                            cal.Name = response.Replace("\"", String.Empty);
                        break;
                    case "SORTINDEX":
                        cal.SortIndex = MiscUtils.TryParseInt(response, 0);
                        break;
                    case "FIBERKINDS":
                    case "FIBERKIND":  // (typo)
                    case "SUPPORTEDFIBERS":
                        cal.SupportedFibers = MiscUtils.TryParseInt(response, 0);
                        break;
                    case "MINFOCUS":
                        cal.MinFocus = MiscUtils.TryParseDouble(response, 0);
                        break;
                    case "NOMINALFOCUS":
                        cal.NominalFocus = MiscUtils.TryParseDouble(response, 0);
                        break;
                    case "AUTOSIZECAL":
                        cal.DynamicMPP = ParseBoolOnOff(response);
                        break;
                    case "TIPAFOFFSET":
                        cal.AutoFocusOffset = MiscUtils.TryParseInt(response, 0);
                        break;
                }
            }
            return cal;
        }

        #endregion

        #region Parse OPM

        /// <summary>
        /// An empty or null reply gives a null payload rather than an object full of defaults.
        /// </summary>
        private static IReadingValues ParseReading(string data)
        {
            ParsedReadingValues values = null;
            if (data != null && data.Length > 0)
            {
                values = new ParsedReadingValues(data);
            }
            return values;
        }

        /// <summary>
        /// Reads a pipe-separated OPM reading. With six or more fields: reading, frequency,
        /// resistor, wavelength, a skipped field, then the auto-wavelength flag; a seventh field is
        /// stored in AuxInfo as "Reference". "-12.5|0|1000|1310|x|ON|-3.2" gives Reading -12.5,
        /// Wavelength 1310, auto-wavelength true and Reference -3.2. IsRefMode, IsWattsMode and
        /// Temperature are never set, so they keep their defaults.
        /// </summary>
        private class ParsedReadingValues : IReadingValues
        {
            public ParsedReadingValues(string data)
            {
                //ReadingString,Frequency,ResistorString,WavelengthString,MinutesString,SecondsString,IsThresholdExceeded,IsRefMode,IsAutoWavelength,IsWattsMode
                string[] parts = data.Split('|');
                int idx = 0;
                if (parts.Length >= 6)
                {
                    Reading = ParseDouble(parts[idx++]); // 0
                    Frequency = ParseInt(parts[idx++]);  // 1
                    ResistorValue = ParseDouble(parts[idx++]);  // 2
                    Wavelength = ParseInt(parts[idx++]);  // 3
                    IsThresholdExceeded = false; // it's sent in a separate status message, 
                    idx++;
                    IsAutoWavelength = ParseBoolOnOff(parts[idx++]);
                }
                ReadingType = default(ReadingValueType);
                AuxInfo = new PropertyBag();
                if (parts.Length >= 7)
                {
                    AuxInfo.Set("Reference", ParseDouble(parts[6]));
                }
            }

            /// <summary>
            /// Invariant culture with NumberStyles.Any; text that does not parse gives 0.
            /// </summary>
            private int ParseInt(string Value)
            {
                int ret = 0;
                int.TryParse(Value, NumberStyles.Any, CultureInfo.InvariantCulture, out ret);
                return ret;
            }

            #region IReadingValues Members

            public int Frequency { get; private set; }

            public bool IsAutoWavelength { get; private set; }

            public bool IsRefMode { get; private set; }

            public bool IsWattsMode { get; private set; }

            public bool IsThresholdExceeded { get; private set; }

            public double Reading { get; private set; }

            public ReadingValueType ReadingType { get; private set; }

            public double ResistorValue { get; private set; }

            public double Temperature { get; private set; }

            public int Wavelength { get; private set; }

            public IPropertyBag AuxInfo { get; private set; }
            #endregion
        }

        /// <summary>
        /// A case-insensitive "-nan" becomes NaN; any other text that does not parse gives 0, using
        /// the invariant culture.
        /// </summary>
        private static double ParseDouble(string value)
        {
            if (value.ToUpper() == "-NAN")
                return double.NaN;

            double val;
            double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out val);
            return val;
        }

        /// <summary>
        /// The match on the enum name ignores case, so "on" and "ON" are both true; any other text,
        /// null included, makes Enum.Parse throw and gives false.
        /// </summary>
        private static bool ParseBoolOnOff(string value)
        {
            try
            {
                return ((BoolOnOff)Enum.Parse(typeof(BoolOnOff), value, true)) == BoolOnOff.ON;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Parse Button

        /// <summary>
        /// The single reply is a hex bitmask checked in priority order: the autofocus bit first
        /// (payload is the low two bits), then the capture and save bits (payload 8), then the view
        /// and magnification bits (payload 2). E.g. "40001" is 0x40001, an autofocus press with
        /// payload 1. Non-hex text throws; any other number of parts, or no known bit, gives null.
        /// </summary>
        private static InterfaceMessage ParseButtonPress(string[] responseParts)
        {
            if (responseParts.Length == 1)
            {
                int value = Convert.ToInt32(responseParts[0], 16);

                if ((value & 0x40000) == 0x40000)  // afButtonMask
                {
                    return new InterfaceMessage(InterfaceMessageMap.TestAutoFocusButtonPress, Convert.ToByte(value & 0x03));
                }
                else if ((value & 0x04) == 0x04  // APT300 capture button
                    || (value & 0x08) == 0x08  // APT300 save button
                    || (value & 0x10000) == 0x10000)  // save button - Chum still capture .
                {
                    return new InterfaceMessage(InterfaceMessageMap.CaptureButtonPress, Convert.ToByte(8));
                }
                else if ((value & 0x01) == 0x01 // APT300 view 1 (low mag)
                    || (value & 0x02) == 0x02  // APT300 view 2 (high mag)
                    || (value & 0x20000) == 0x20000)  // mag button for Chum
                {
                    // for backwards compatibility with Bofeo, send if magnification
                    // is available later after the inspection
                    return new InterfaceMessage(InterfaceMessageMap.MagButtonPress, Convert.ToByte(2));
                }
            }
            return null;
        }

        #endregion

        /// <summary>
        /// ECH replies mark the end of a sequence of replies; the known markers release what the
        /// earlier replies built up, and any other text is raised as a plain Echo carrying that
        /// text.
        /// </summary>
        private InterfaceMessage ParseEchoCommand(string response)
        {
            InterfaceMessage iMsg = null;

            switch (response)
            {
                case "CALIBRATIONS_LOAD_COMPLETE":  //RC1 - load all cals
                    foreach (StoredCalibration cal in _deviceCalibrations.Values)
                    {
                        // Unnamed slots are marked inactive before the dictionary is handed out.
                        if (cal.Name == "(No Name)" || cal.Name.IsNullOrEmpty())
                            cal.Active = false;
                    }
                    iMsg = new InterfaceMessage(InterfaceMessageMap.EchoLoadCalibrationsComplete, _deviceCalibrations);
                    break;
                case "CALIBRATION_SAVE_COMPLETE":  //RC1 - save one
                    iMsg = new InterfaceMessage(InterfaceMessageMap.EchoSaveCalibrationComplete, true);
                    break;
                case "WAVLENGTH_SAVE_COMPLETE":
                    iMsg = new InterfaceMessage(InterfaceMessageMap.EchoUpdateWavelengthComplete, true);
                    break;
                case "WAVLENGTH_LOAD_COMPLETE":
                    iMsg = new InterfaceMessage(InterfaceMessageMap.StoredWavelengths, _deviceWavelengths);
                    break;
                case "PROFILE_MAP_LOAD_COMPLETE":
                    iMsg = new InterfaceMessage(InterfaceMessageMap.EchoLoadProfileMapComplete, _deviceProfileMap);
                    break;
                case "CONNECTOR_MAP_LOAD_COMPLETE":
                    iMsg = new InterfaceMessage(InterfaceMessageMap.EchoLoadConnectorMapComplete, _deviceConnectorMap);
                    break;
                case "CONNECTOR_TEST_LOAD_COMPLETE":
                    // Connector-test and import markers finish and drop the package in progress;
                    // when none is in progress they raise nothing.
                    if (_curImportPackage != null)
                    {
                        PopulateImportPackageWithImages();
                        iMsg = new InterfaceMessage(InterfaceMessageMap.EchoLoadConnectorTestComplete, _curImportPackage);
                        DisposeImportPackage();
                        return iMsg;
                    }
                    break;
                case "IMPORT_FILE_COMPLETE":
                case "RUN_INSPECTION_COMPLETE":
                    if (_curImportPackage != null)
                    {
                        PopulateImportPackageWithImages();
                        iMsg = new InterfaceMessage(response == "RUN_INSPECTION_COMPLETE" ? InterfaceMessageMap.EchoRunInspectionComplete : InterfaceMessageMap.EchoLoadImportFileComplete, _curImportPackage);
                        DisposeImportPackage();
                        return iMsg;
                    }
                    break;
                case "SYNC_DATETIME_COMPLETE":
                    // The date sent is whatever the RTC text frames have set so far; fields not
                    // received keep their earlier values.
                    iMsg = new InterfaceMessage(InterfaceMessageMap.EchoSyncDateTimeComplete, syncDateTime);
                    break;
                default:
                    iMsg = new InterfaceMessage(InterfaceMessageMap.Echo, response);
                    break;
            }

            return iMsg;
        }

        #region Parse ImportedResults

        /// <summary>
        /// Replaces any package in progress with a new one and empty image lists; whatever was
        /// collected before is discarded.
        /// </summary>
        private void InitImportPackage()
        {
            _curImportPackage = new ImportedImagePackage();
            _curImportImageArray = new List<VideoImage>();
            _curImportFeatureArray = new List<VideoImage>();
        }

        /// <summary>
        /// Only clears the fields; a message built beforehand keeps its reference to the finished
        /// package.
        /// </summary>
        private void DisposeImportPackage()
        {
            _curImportPackage = null;
            _curImportImageArray = null;
            _curImportFeatureArray = null;
        }

        /// <summary>
        /// Places the collected stills in the package by count: one still and no feature map
        /// becomes SingleImage; one of each becomes the high-magnification result; two stills are
        /// split by NMPerPixel. Any other combination, such as three stills, leaves the package
        /// without images.
        /// </summary>
        private void PopulateImportPackageWithImages()
        {
            if (_curImportImageArray != null)
            {
                if (_curImportImageArray.Count > 0)
                {
                    if (_curImportImageArray.Count == 1 && _curImportFeatureArray.Count == 0)  // Format change: No Overlay
                    {
                        _curImportPackage.SingleImage = _curImportImageArray[0];
                    }
                    else if (_curImportImageArray.Count == 1 && _curImportFeatureArray.Count == 1) // Format change: Single import and featuremap
                    {
                        _curImportPackage.HighMagResult.Image = _curImportImageArray[0];
                        _curImportPackage.HighMagResult.FeatureMap = _curImportFeatureArray.First();
                    }
                    else if (_curImportImageArray.Count == 2)  // Most cases: LowMag + HighMag images
                    {
                        // The still with more nm per pixel is taken as the low-magnification one:
                        // 1200 against 400 makes the first the low image and the second the high
                        // one.
                        if (_curImportImageArray[0].NMPerPixel > _curImportImageArray[1].NMPerPixel) // First takes is Low Mag Image so Second is High Mag Image
                        {
                            _curImportPackage.LowMagResult.Image = _curImportImageArray[0];
                            _curImportPackage.HighMagResult.Image = _curImportImageArray[1];
                        }
                        else  // Second takes it, so first is High Mag image
                        {
                            _curImportPackage.LowMagResult.Image = _curImportImageArray[1];
                            _curImportPackage.HighMagResult.Image = _curImportImageArray[0];
                        }

                        if (_curImportFeatureArray != null)
                        {
                            // Feature maps are matched to images by equal NMPerPixel; if none
                            // matches, that FeatureMap is null.
                            _curImportPackage.LowMagResult.FeatureMap = _curImportFeatureArray.Where(e => e.NMPerPixel == _curImportPackage.LowMagImage.NMPerPixel).FirstOrDefault();
                            _curImportPackage.HighMagResult.FeatureMap = _curImportFeatureArray.Where(e => e.NMPerPixel == _curImportPackage.HighMagImage.NMPerPixel).FirstOrDefault();
                        }
                    }
                }
            }
        }

        #endregion

        #region Parse OPM

        /// <summary>
        /// Handles "OPMFUNC sub" replies; ADDWAVE and DELWAVE also update the stored wavelength
        /// set. Their success flag is false only for a reply of -1. An unknown subcommand, or no
        /// subcommand, gives null.
        /// </summary>
        private InterfaceMessage ParseOPMFunc(string[] cmdParts, string response)
        {
            if (cmdParts.Length >= 2)
            {
                switch (cmdParts[1])
                {
                    case "AUTOWAVE":
                        return new InterfaceMessage(InterfaceMessageMap.SetAutoWaveMode, ParseBoolOnOff(response));
                    case "THRESHOLD":
                        return new InterfaceMessage(InterfaceMessageMap.Threshold, MiscUtils.TryParseDouble(response, default(double)));
                    case "WAVESEL":
                        int wave = MiscUtils.TryParseInt(response, 0);
                        return new InterfaceMessage(InterfaceMessageMap.Wavelength, wave);
                    case "NUMWAVELENGTHS":
                        return new InterfaceMessage(InterfaceMessageMap.NumWavelengths, MiscUtils.TryParseInt(response, 0));
                    case "SETREF":
                        return new InterfaceMessage(InterfaceMessageMap.SetReference, MiscUtils.TryParseDouble(response, 0));
                    case "ADDWAVE":
                        int addWave = MiscUtils.TryParseInt(response, 0);
                        if (!_deviceWavelengths.ContainsKey(addWave))
                            _deviceWavelengths.Add(addWave, new StoredWavelength(addWave));
                        return new InterfaceMessage(InterfaceMessageMap.AddStoredWavelength, addWave != -1);
                    case "DELWAVE":
                        int delWave = MiscUtils.TryParseInt(response, 0);
                        if (_deviceWavelengths.ContainsKey(delWave))
                            _deviceWavelengths.Remove(delWave);
                        return new InterfaceMessage(InterfaceMessageMap.DelStoredWavelength, delWave != -1);
                }
            }
            return null;
        }

        /// <summary>
        /// Applies one "OPMWAV wavelength FIELD" reply to the stored wavelength, creating it on
        /// first sight; e.g. "OPMWAV 1310 LOW" with reply "-20" sets LowLimit -20. Nothing is
        /// raised; the set is delivered on WAVLENGTH_LOAD_COMPLETE.
        /// </summary>
        private void ParseOPMWave(string[] cmdParts, string response)
        {
            if (cmdParts.Length >= 3)
            {
                int wave = MiscUtils.TryParseInt(cmdParts[1], 0);
                if (!_deviceWavelengths.ContainsKey(wave))
                    _deviceWavelengths[wave] = new StoredWavelength();
                StoredWavelength setWave = _deviceWavelengths[wave];
                setWave.Wavelength = wave;

                switch (cmdParts[2])
                {
                    case "ENABLE":
                        setWave.IsEnabled = ParseBoolOnOff(response);
                        break;
                    case "REFERENCE":
                        setWave.Reference = ParseDouble(response);
                        break;
                    case "LOW":
                        setWave.LowLimit = ParseDouble(response);
                        break;
                    case "HIGH":
                        setWave.HighLimit = ParseDouble(response);
                        break;
                    case "WARNING":
                        setWave.WarningLimit = ParseDouble(response);
                        break;
                }
            }
        }

        #endregion

        #region Parse Connector

        /// <summary>
        /// Reads CONNECTOR replies from the original text with the quote-aware tokens: token 1 is
        /// the subcommand or a connector name, token 3 the value. GET with a value other than "0",
        /// SAVEUPL, DEL, COUNT and APPLY each raise a result; any other token 1 is a connector-map
        /// entry that is stored and raises nothing.
        /// </summary>
        private InterfaceMessage ParseConnectorCommands(string response)
        {

            MatchCollection matches = Regex.Matches(response, MATCH_SPACES_WITH_EMBEDDED_QUOTES);
            string cmd = matches[1].Value.Trim();
            switch (cmd)
            {
                case "GET":
                    if (matches[3].Value != "0")
                    {
                        SmartFiberFile file = new SmartFiberFile();
                        file.Status = ParseFileStatus(matches[3].Value, false); // Not Profile Put, it can fail =-1
                        return new InterfaceMessage(InterfaceMessageMap.ConnectorGet, file);
                    }
                    break;
                case "SAVEUPL":
                    StoreFileStatus upFileStore = new StoreFileStatus();
                    // Commas are removed from the status before it is read; on success the handle
                    // is token 6 when token 4 is "HANDLE", as in "... = 0, HANDLE = h7".
                    upFileStore.Status = ParseFileStatus(matches[3].Value.Replace(",", String.Empty), true);  // Is Profile Put, it can fail =-1
                    if (upFileStore.Status == SmartFiberFileStatus.Success)
                    {
                        if (matches.Count >= 7)
                        {
                            if (matches[4].Value.Trim() == "HANDLE")
                                upFileStore.Handle = matches[6].Value.Trim();
                        }
                    }
                    return new InterfaceMessage(InterfaceMessageMap.ConnectorPut, upFileStore);
                case "DEL":
                    SmartFiberFileStatus fileDel = ParseFileStatus(matches[3].Value, false);
                    return new InterfaceMessage(InterfaceMessageMap.ConnectorDelete, fileDel);
                case "COUNT":
                    // Int32.Parse throws if the count is not an integer.
                    return new InterfaceMessage(InterfaceMessageMap.ConnectorCount, Int32.Parse(matches[3].Value, CultureInfo.InvariantCulture));
                case "APPLY":
                    return new InterfaceMessage(InterfaceMessageMap.ConnectorHandle, matches[3].Value.Trim());
                default:
                    // The key has its quotes and spaces removed, so "\"LC APC\" = 1" stores "1"
                    // under LC APC; the value is token 3 as matched.
                    _deviceConnectorMap[matches[1].Value.Replace("\"", string.Empty).Trim()] = matches[3].Value;
                    break;

            }

            return null;
        }

        #endregion

        #region Parse Profile

        /// <summary>
        /// Reads PROFILE replies in the same way as ParseConnectorCommands, raising the profile
        /// messages instead and storing unknown names in the profile map.
        /// </summary>
        private InterfaceMessage ParseProfleCommands(string response)
        {
            MatchCollection matches = Regex.Matches(response, MATCH_SPACES_WITH_EMBEDDED_QUOTES);
            string cmd = matches[1].Value.Trim();
            switch (cmd)
            {
                case "GET":
                    if (matches[3].Value != "0")
                    {
                        SmartFiberFile file = new SmartFiberFile();
                        file.Status = ParseFileStatus(matches[3].Value, false); // Not Profile Put, it can fail =-1
                        return new InterfaceMessage(InterfaceMessageMap.ProfileGet, file);
                    }
                    break;
                case "SAVEUPL":
                    StoreFileStatus upFileStore = new StoreFileStatus();
                    upFileStore.Status = ParseFileStatus(matches[3].Value.Replace(",", String.Empty), true);  // Is Profile Put, it can fail =-1
                    if (upFileStore.Status == SmartFiberFileStatus.Success)
                    {
                        if (matches.Count >= 7)
                        {
                            if (matches[4].Value.Trim() == "HANDLE")
                                upFileStore.Handle = matches[6].Value.Trim();
                        }
                    }
                    return new InterfaceMessage(InterfaceMessageMap.ProfilePut, upFileStore);
                case "DEL":
                    SmartFiberFileStatus fileDel = ParseFileStatus(matches[3].Value, false);
                    return new InterfaceMessage(InterfaceMessageMap.ProfileDelete, fileDel);
                case "COUNT":
                    return new InterfaceMessage(InterfaceMessageMap.ProfileCount, Int32.Parse(matches[3].Value, CultureInfo.InvariantCulture));
                case "APPLY":
                    return new InterfaceMessage(InterfaceMessageMap.AppliedProfile, matches[3].Value.Trim());
                default:
                    _deviceProfileMap[matches[1].Value.Replace("\"", string.Empty).Trim()] = matches[3].Value;
                    break;
            }

            return null;
        }

        /// <summary>
        /// "-1" is an internal error; "-2" is FileNotFound for a fetch or delete and InvalidProfile
        /// for a store; every other string counts as success.
        /// </summary>
        private SmartFiberFileStatus ParseFileStatus(string result, bool isStoreProfile)
        {
            switch (result)
            {
                case "-1":
                    return SmartFiberFileStatus.InternalError;
                case "-2":
                    if (!isStoreProfile)
                        return SmartFiberFileStatus.FileNotFound;
                    else
                        return SmartFiberFileStatus.InvalidProfile;
            }
            return SmartFiberFileStatus.Success;
        }
        #endregion

        #region Parse ImageStore

        InterfaceMessage ParseImageStoreCommands(string[] cmdParts, string response)
        {
            // Sample response: "IMGSTORE COUNT 15,80"
            if (cmdParts.Length >= 2)
            {
                string firstPart = cmdParts[1];

                switch (firstPart)
                {
                    case "COUNT":
                        // "15,80" gives 15 groups and 80 singles; Int32.Parse throws if either
                        // part is not an integer, and any other number of parts raises nothing.
                        if (response != null)
                        {
                            string[] parts = response.Split(',');
                            if (parts.Length == 2)
                            {
                                Int32 group, single;
                                group = Int32.Parse(parts[0].Trim(), CultureInfo.InvariantCulture);
                                single = Int32.Parse(parts[1].Trim(), CultureInfo.InvariantCulture);

                                return new InterfaceMessage(InterfaceMessageMap.ImportCount, new ImageStoreInfo(group, single));
                            }
                        }
                        break;
                    case "DIR":
                        switch (response)
                        {
                            // Only a failed listing ("0") is raised here; listings themselves
                            // arrive as image-store directory file frames.
                            case "0":
                                SmartFiberFile file = new SmartFiberFile();
                                file.Status = SmartFiberFileStatus.InternalError;
                                return new InterfaceMessage(InterfaceMessageMap.ImportDirectory, file);
                        }
                        break;
                    case "GET":
                        // A failed fetch is only recorded on the package in progress; the
                        // completion echo that follows carries it.
                        if (response == "0" && _curImportPackage != null)
                            _curImportPackage.ImportStatus = SmartFiberFileStatus.InternalError;
                        break;
                    case "DEL":
                        if (response == "0")
                            return new InterfaceMessage(InterfaceMessageMap.ImportDelete, SmartFiberFileStatus.InternalError);
                        else
                            return new InterfaceMessage(InterfaceMessageMap.ImportDelete, SmartFiberFileStatus.Success);
                    case "LOCK":
                        return new InterfaceMessage(InterfaceMessageMap.ImportLock, (response == "1"));
                    case "UNLOCK":
                        return new InterfaceMessage(InterfaceMessageMap.ImportUnlock, (response == "1"));
                }
            }

            return null;
        }

        #endregion

        #region Stream Messages

        /// <summary>
        /// The payload holds two 32-bit ints, position then total, read with BitConverter in the
        /// machine's byte order, e.g. 4096 of 65536 bytes. Only the four transfer kinds listed are
        /// reported; progress for any other kind is ignored.
        /// </summary>
        private void ProcessProgressMessage(byte msgType, byte[] progressMsg)
        {
            String header = null;
            switch (msgType)
            {
                case SCFMessageTypes.StillImageFrame:
                    header = InterfaceMessageMap.StillImageCaptureProgress;
                    break;
                case SCFMessageTypes.InspectionReport:
                    header = InterfaceMessageMap.InspectionResultProgress;
                    break;
                case SCFMessageTypes.FeatureMap:
                    header = InterfaceMessageMap.FeatureMapProgress;
                    break;
                case SCFMessageTypes.FileInfo:
                    header = InterfaceMessageMap.FileGetProgress;
                    break;
            }

            if (header != null)
            {
                int pos = BitConverter.ToInt32(progressMsg, 0);
                int len = BitConverter.ToInt32(progressMsg, 4);
                RaiseInterfaceMessageReceived(new InterfaceMessage(header, new Tuple<int, int>(pos, len)));
            }
        }

        #endregion

        #region Properties (keep at end)

        public SCFStringMsgSynchronizer StringMsgSynchronizer
        {
            get { return _stringMsgSynchronizer; }
        }

        public SCFStringMsgStream StringMsgStream
        {
            get { return _stringMsgStream; }
        }

        #endregion

        #region MessageReceived method

        /// <summary>
        /// Each subscriber is called in turn on the current thread; if one throws, those after it
        /// are not called and the exception goes back to the stream event that delivered the
        /// incoming frame.
        /// </summary>
        private void RaiseInterfaceMessageReceived(InterfaceMessage msg)
        {
            if (MessageReceived != null)
            {
                foreach (EventHandler<InterfaceMessage> method in MessageReceived.GetInvocationList())
                    method(this, msg);
            }
        }

        #endregion



        /// <summary>
        /// Builds the profile as plain one-line commands and writes each straight to the binary
        /// stream, CR-framed with a null header, without waiting for any reply. Active zones get
        /// their parameters; the other indices up to 5 are switched off, so six zone slots are
        /// assumed.
        /// </summary>
        private void SendProfileSet(SCFInspectionProfile profile)
        {
            List<string> commands = new List<string>();
            if (profile == null) return;

            #region Profile Commands that need trailing '/n' chars and an @ prefix

            addCmd(commands, "CladdingDiam {0:f2}", profile.CladdingDiameter);
            addCmd(commands, "CoreDiam {0:f3}", profile.CoreDiameter);
            if (profile.FerruleDiameter > 0)
                addCmd(commands, "FerruleDiam", "{0:f3}", profile.FerruleDiameter);
            addCmd(commands, "FiberKind {0}", profile.FiberType);
            addCmd(commands, "MaxEpoxyRingGap {0:f2}", profile.Criteria.MaxEpoxyRingGap);
            addCmd(commands, "MaxCoreSaturation {0:f2}", profile.Criteria.MaxCoreSaturationPercent);
            // A sensitivity of 0.7 is sent as 7.
            addCmd(commands, "CladdingDirtSensitivity {0}", (int)Math.Round(profile.CladdingDirtSensitivity * 10)); // DOTTOR uses 0-10 instead of 0.0-1.0
            addCmd(commands, "CladdingChipSensitivity {0}", (int)Math.Round(profile.CladdingChipSensitivity * 10));
            addCmd(commands, "FerruleDirtSensitivity {0}", (int)Math.Round(profile.FerruleDirtSensitivity * 10));
            addCmd(commands, "ScratchSensitivity {0}", (int)Math.Round(profile.ScratchSensitivity * 10));
            addCmd(commands, "FindScratches {0}", profile.FindScratches ? "ON" : "OFF");
            addCmd(commands, "FindDarkScratches {0}", profile.FindDarkScratches ? "ON" : "OFF");
            addCmd(commands, "MaximumScratches {0}", profile.MaximumNumScratches);

            for (int i = 0; i < profile.Criteria.Zones.Count; i++)
            {
                SCFInspectionZone zone = profile.Criteria.Zones[i];
                addCmd(commands, "ZON {0} ACTIVE ON", i);
                addCmd(commands, "ZON {0} NAME \"{1}\"", i, zone.Name);
                addCmd(commands, "ZON {0} ID {1:f1}", i, zone.InnerDiameter);
                addCmd(commands, "ZON {0} OD {1:f1}", i, zone.OuterDiameter);
                // The colour is cut to its low 24 bits and written as six hex digits, so
                // 0x12345678 is sent as 0x345678.
                addCmd(commands, "ZON {0} COLOR 0x{1:X6}", i, zone.OuterDiameterColor & 0xffffff);
                addCmd(commands, "ZON {0} MAXDIRTDIAM {1:f2}", i, zone.MaximumDirtDiameter);
                addCmd(commands, "ZON {0} MAXDIRTAREA {1:f2}", i, zone.MaximumDirtArea);
                addCmd(commands, "ZON {0} MINDIRTDIAM {1:f2}", i, zone.MinimumDirtDiameter);
                addCmd(commands, "ZON {0} MINDIRTAREA {1:f2}", i, zone.MinimumDirtArea);
                addCmd(commands, "ZON {0} MAXSUMDIRTDIAM {1:f2}", i, zone.MaximumDirtDiameterSum);
                addCmd(commands, "ZON {0} MAXSUMDIRTAREA {1:f2}", i, zone.MaximumDirtAreaSum);
                addCmd(commands, "ZON {0} MAXNUMDIRT {1}", i, zone.MaximumNumDirtParticles);
                addCmd(commands, "ZON {0} MAXCHIPEXTENT {1:f2}", i, zone.MaximumChipRadialExtent);
                addCmd(commands, "ZON {0} MAXCHIPDIAM {1:f2}", i, zone.MaximumChipDiameter);
                addCmd(commands, "ZON {0} MAXCHIPAREA {1:f2}", i, zone.MaximumChipArea);
                addCmd(commands, "ZON {0} MINCHIPAREA {1:f2}", i, zone.MinimumChipArea);
                addCmd(commands, "ZON {0} MINCHIPDIAM {1:f2}", i, zone.MinimumChipDiameter);
                addCmd(commands, "ZON {0} MINCHIPEXTENT {1:f2}", i, zone.MinimumChipRadialExtent);
                addCmd(commands, "ZON {0} MAXSUMCHIPEXTENT {1:f2}", i, zone.MaximumChipRadialExtentSum);
                addCmd(commands, "ZON {0} MAXSUMCHIPAREA {1:f2}", i, zone.MaximumChipAreaSum);
                addCmd(commands, "ZON {0} MAXSUMCHIPDIAM {1:f2}", i, zone.MaximumChipDiameterSum);
                addCmd(commands, "ZON {0} MAXNUMCHIP {1}", i, zone.MaximumNumChipParticles);
                addCmd(commands, "ZON {0} MAXDEFECTDIAM {1:f2}", i, zone.MaximumDefectDiameter);
                addCmd(commands, "ZON {0} MINDEFECTDIAM {1:f2}", i, zone.MinimumDefectDiameter);
                addCmd(commands, "ZON {0} MAXSUMDEFECTAREA {1:f2}", i, zone.MaximumDefectAreaSum);
                addCmd(commands, "ZON {0} MAXNUMDEFECT {1}", i, zone.MaximumNumDefectParticles);
                addCmd(commands, "ZON {0} MINSCRATCHWIDTH {1:f2}", i, zone.MinimumScratchWidth);
                addCmd(commands, "ZON {0} MAXNUMSCRATCH {1}", i, zone.MaximumNumScratches);
                addCmd(commands, "ZON {0} MAXSCRATCHWIDTH {1:f2}", i, zone.MaximumScratchWidth);
                addCmd(commands, "ZON {0} HASEXCLUSIONZONE {1}", i, zone.HasExclusionZone ? "ON" : "OFF");
                addCmd(commands, "ZON {0} EXCLUSIONID {1:f2}", i, zone.ExclusionZoneInnerDiameter);
                addCmd(commands, "ZON {0} EXCLUSIONOD {1:f2}", i, zone.ExclusionZoneOuterDiameter);
            }

            // With six or more zones this loop sends nothing.
            for (int i = profile.Criteria.Zones.Count; i < 6; i++) // OP-419
            {
                addCmd(commands, "ZON {0} ACTIVE OFF", i);
            }

            #endregion
            foreach (String completeCommand in commands)
            {
                SCFBinaryMessage msg = new SCFBinaryMessage(null,
                    Encoding.UTF8.GetBytes("\r" + completeCommand + "\r"));
                _binaryMsgStream.Send(msg);
            }
        }

        /// <summary>
        /// The list overloads clamp double values to at most 999999 before formatting; int values
        /// are formatted as they are.
        /// </summary>
        static void addCmd(List<string> commands, string format, int n)
        {
            commands.Add(String.Format(CultureInfo.InvariantCulture, format, n));
        }
        static void addCmd(List<string> commands, string format, int i, int n)
        {
            commands.Add(String.Format(CultureInfo.InvariantCulture, format, i, n));
        }
        static void addCmd(List<string> commands, string format, double d)
        {
            commands.Add(String.Format(CultureInfo.InvariantCulture, format, Math.Min(d, 999999)));
        }
        static void addCmd(List<string> commands, string format, int i, double d)
        {
            commands.Add(String.Format(CultureInfo.InvariantCulture, format, i, Math.Min(d,999999)));
        }
        static void addCmd(List<string> commands, string format, int i, string s, double d)
        {
            commands.Add(String.Format(CultureInfo.InvariantCulture, format, i, s, Math.Min(d,999999)));
        }
        static void addCmd(List<string> commands, string format, int i, string s, int d)
        {
            commands.Add(String.Format(CultureInfo.InvariantCulture, format, i, s, d));
        }
        /// <summary>
        /// Catch-all overload: the arguments fill the format pattern in order, with the invariant
        /// culture.
        /// </summary>
        static void addCmd(List<string> commands, string format, params object[] args)
        {
            commands.Add(String.Format(CultureInfo.InvariantCulture, format, args));
        }

        /// <summary>
        /// Guards _profileCmds, shared by SendCommands and the reply handler; the event is set when
        /// the last pending parameter has been answered.
        /// </summary>
        private object _profileCmdsLock = new object();
        private ManualResetEvent _profileCmdsEvent = new ManualResetEvent(false);
        /// <summary>
        /// Sends a profile as an acknowledged batch and blocks the calling thread while it runs: a
        /// synchronous request turns video off (waiting up to 1000 ms), each parameter goes into a
        /// dictionary keyed by its upper-case name, SendCommands sends them and waits for the
        /// replies, and "VID ON" is sent without waiting. Dictionary.Add throws if two parameters
        /// have the same key.
        /// </summary>
        private void SendProfileSet2(SCFInspectionProfile profile)
        {
            IDictionary<String, String> commands = new Dictionary<String, String>();
            if (profile == null) return;

            // FB429
            _stringMsgSynchronizer.SendAndReceive("VID", "OFF", 1000);

            #region Profile Commands that need trailing '/n' chars and an @ prefix

            addCmd(commands, "CladdingDiam",          "{0:f2}",profile.CladdingDiameter);
            addCmd(commands, "CoreDiam",              "{0:f3}", profile.CoreDiameter);
            if (profile.FerruleDiameter > 0)
                addCmd(commands, "FerruleDiam",       "{0:f3}", profile.FerruleDiameter);
            addCmd(commands, "FiberKind",             profile.FiberType.ToString());
            addCmd(commands, "MaxEpoxyRingGap",       "{0:f2}", profile.Criteria.MaxEpoxyRingGap);
            addCmd(commands, "MaxCoreSaturation",     "{0:f2}", profile.Criteria.MaxCoreSaturationPercent);
            // These three sensitivities go out as fractions with two decimals, while
            // ScratchSensitivity below is scaled to a whole number, 0.7 giving 7.
            addCmd(commands, "CladdingDirtSensitivity", "{0:f2}", profile.CladdingDirtSensitivity);
            addCmd(commands, "CladdingChipSensitivity", "{0:f2}", profile.CladdingChipSensitivity);
            addCmd(commands, "FerruleDirtSensitivity" , "{0:f2}", profile.FerruleDirtSensitivity);
            addCmd(commands, "ScratchSensitivity",       "{0}", (int)Math.Round(profile.ScratchSensitivity * 10));
            addCmd(commands, "FindScratches",            profile.FindScratches     ? "ON" : "OFF");
            addCmd(commands, "FindDarkScratches",        profile.FindDarkScratches ? "ON" : "OFF");
            addCmd(commands, "MaximumScratches",  "{0}",  profile.MaximumNumScratches);
            addCmd(commands, "EndfaceDetection",         profile.EnableEndfaceDetection   ? "ON" : "OFF");

            for (int i = 0; i < profile.Criteria.Zones.Count; i++)
            {
                SCFInspectionZone zone = profile.Criteria.Zones[i];
                // The key, here "ZON 2 ACTIVE" for zone 2, is what the reply header must equal for
                // the parameter to count as answered.
                addCmd(commands, String.Format("ZON {0} ACTIVE", i), "ON");
                // The zone index fills the key pattern and the name is sent in quotes, e.g. key
                // "ZON 0 NAME" with value "\"Core\"".
                addCmd(commands, "ZON {0} NAME",     "\"{0}\"", i, zone.Name);
                addCmd(commands, "ZON {0} ID",        "{0:f1}",   i, zone.InnerDiameter);
                addCmd(commands, "ZON {0} OD",        "{0:f1}",   i, zone.OuterDiameter);

                // Firmware picks updated it's colors around 3/16/2015.
                // can't have an unsupported parameter so we need to check the type to send it or not
                if (SupportsZoneColorParam())
                    addCmd(commands, "ZON {0} COLOR",    "0x{0:X6}", i, zone.OuterDiameterColor & 0xffffff);

                addCmd(commands, "ZON {0} MAXDIRTDIAM",       "{0:f2}",i,zone.MaximumDirtDiameter);
                addCmd(commands, "ZON {0} MAXDIRTAREA",       "{0:f2}",i,zone.MaximumDirtArea);
                addCmd(commands, "ZON {0} MINDIRTDIAM",       "{0:f2}",i,zone.MinimumDirtDiameter);
                addCmd(commands, "ZON {0} MINDIRTAREA",       "{0:f2}",i,zone.MinimumDirtArea);
                addCmd(commands, "ZON {0} MAXSUMDIRTDIAM",    "{0:f2}",i,zone.MaximumDirtDiameterSum);
                addCmd(commands, "ZON {0} MAXSUMDIRTAREA",    "{0:f2}",i,zone.MaximumDirtAreaSum);
                addCmd(commands, "ZON {0} MAXNUMDIRT",        "{0}",i,zone.MaximumNumDirtParticles);
                addCmd(commands, "ZON {0} MAXCHIPEXTENT",     "{0:f2}",i,zone.MaximumChipRadialExtent);
                addCmd(commands, "ZON {0} MAXCHIPDIAM",       "{0:f2}",i,zone.MaximumChipDiameter);
                addCmd(commands, "ZON {0} MAXCHIPAREA",       "{0:f2}",i,zone.MaximumChipArea);
                addCmd(commands, "ZON {0} MINCHIPAREA",       "{0:f2}",i,zone.MinimumChipArea);
                addCmd(commands, "ZON {0} MINCHIPDIAM",       "{0:f2}",i,zone.MinimumChipDiameter);
                addCmd(commands, "ZON {0} MINCHIPEXTENT",     "{0:f2}",i,zone.MinimumChipRadialExtent);
                addCmd(commands, "ZON {0} MAXSUMCHIPEXTENT",  "{0:f2}",i,zone.MaximumChipRadialExtentSum);
                addCmd(commands, "ZON {0} MAXSUMCHIPAREA",    "{0:f2}",i,zone.MaximumChipAreaSum);
                addCmd(commands, "ZON {0} MAXSUMCHIPDIAM",    "{0:f2}",i,zone.MaximumChipDiameterSum);
                addCmd(commands, "ZON {0} MAXNUMCHIP",        "{0}",i,zone.MaximumNumChipParticles);
                addCmd(commands, "ZON {0} MAXDEFECTDIAM",     "{0:f2}",i,zone.MaximumDefectDiameter);
                addCmd(commands, "ZON {0} MINDEFECTDIAM",     "{0:f2}",i,zone.MinimumDefectDiameter);
                addCmd(commands, "ZON {0} MAXSUMDEFECTAREA",  "{0:f2}",i,zone.MaximumDefectAreaSum);
                addCmd(commands, "ZON {0} MAXNUMDEFECT",      "{0}",i,zone.MaximumNumDefectParticles);
                addCmd(commands, "ZON {0} MINSCRATCHWIDTH",     "{0:f2}",i,zone.MinimumScratchWidth);
                addCmd(commands, "ZON {0} MAXNUMSCRATCH",       "{0}",i,zone.MaximumNumScratches);
                addCmd(commands, "ZON {0} MAXSCRATCHWIDTH",     "{0:f2}",i, zone.MaximumScratchWidth);
                addCmd(commands, "ZON {0} HASEXCLUSIONZONE",    "{0}",i,zone.HasExclusionZone  ? "ON" : "OFF");
                addCmd(commands, "ZON {0} EXCLUSIONID",         "{0:f2}",i,zone.ExclusionZoneInnerDiameter);
                addCmd(commands, "ZON {0} EXCLUSIONOD",         "{0:f2}",i,zone.ExclusionZoneOuterDiameter);
            }

            for (int i = profile.Criteria.Zones.Count; i < 6; i++) // OP-419
            {
                // Slots from the zone count up to index 5 are switched off.
                addCmd(commands, "ZON {0} ACTIVE", "{0}", i, "OFF");
            }
            #endregion

            // Returns only after every parameter has been answered or the wait and its one retry
            // have timed out.
            SendCommands(commands);

            _stringMsgStream.Send("VID ON");
        }

        // Firmware picks updated it's colors around 3/16/2015.
        // can't have an unsupported parameter so we need to check the type to send it or not
        bool SupportsZoneColorParam()
        {
            // An unknown firmware version means no colour parameter. Otherwise each device type
            // has its own minimum version, compared part by part; the last type listed always
            // supports it and any other type never does.
            if (this._binaryMsgStream.FirmwareVersion == null) return false;
            switch (_binaryMsgStream.DeviceType)
            {
                case SCFDeviceType.Dolphin: return _binaryMsgStream.FirmwareVersion >= new Version(1, 6, 1179, 2263);
                case SCFDeviceType.Bufeo:
                case SCFDeviceType.Boto:
                    return _binaryMsgStream.FirmwareVersion >= new Version(1, 6, 222, 2665);
                case SCFDeviceType.Chum :   return true;
                default:    return false;
            }
        }

        private static void addCmd(IDictionary<String, String> commands, string cmd, string arg, int n)
        {
            // Keys are upper-cased with the invariant culture so they can be matched against reply
            // headers; the int fills the value pattern.
            commands.Add(cmd.ToUpperInvariant(), String.Format(CultureInfo.InvariantCulture, arg, n));
        }
        private static void addCmd(IDictionary<String, String> commands, string cmd, string arg, int i, int n)
        {
            commands.Add(String.Format(CultureInfo.InvariantCulture, cmd, i).ToUpperInvariant(), String.Format(CultureInfo.InvariantCulture, arg, n));
        }
        /// <summary>
        /// The double becomes text through FormatDouble before the value pattern is applied, and a
        /// format item such as {0:f3} applied to a string just inserts it, so what is sent is
        /// FormatDouble's text.
        /// </summary>
        private static void addCmd(IDictionary<String, String> commands, string cmd, string arg, double d)
        {
            commands.Add(cmd.ToUpperInvariant(), String.Format(CultureInfo.InvariantCulture, arg, FormatDouble(d)));
        }
        private static void addCmd(IDictionary<String, String> commands, string cmd, string arg, int i, double d)
        {
            commands.Add(String.Format(CultureInfo.InvariantCulture, cmd, i).ToUpperInvariant(), String.Format(CultureInfo.InvariantCulture, arg, FormatDouble(d)));
        }
        /// <summary>
        /// The value is stored exactly as given, e.g. "ON".
        /// </summary>
        private static void addCmd(IDictionary<String, String> commands, string cmd, string arg)
        {
            commands.Add(cmd.ToUpperInvariant(), arg);
        }
        private static void addCmd(IDictionary<String, String> commands, string cmd, string arg, int i, string s)
        {
            // The zone index fills the key pattern; the string fills the value pattern.
            commands.Add(String.Format(CultureInfo.InvariantCulture, cmd, i).ToUpperInvariant(), String.Format(CultureInfo.InvariantCulture, arg, s));
        }

        /// <summary>
        /// NaN and values of 999999 or more are sent as "inf"; everything else with two decimals
        /// and a dot, e.g. 125 as "125.00".
        /// </summary>
        static string FormatDouble(double d)
        {
            if (Double.IsNaN(d) || d >= 999999)
                return "inf";
            else
                return d.ToString("f2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sends one batch of "KEY VALUE" commands and waits for the device to answer each. The
        /// dictionary is stored as the pending set the reply handler prunes, while a copy is what
        /// gets sent, so removals do not disturb the loop. Parameters still pending after the wait
        /// are logged and sent again once, resend being false on that second call.
        /// </summary>
        private void SendCommands(IDictionary<String, String> cmds, bool resend = true)
        {
            lock (_profileCmdsLock)
            {
                _profileCmds = cmds;
                // Reset before sending so an earlier batch's signal cannot end this wait early; if
                // every reply arrives before the wait starts, the event is already set and the
                // wait returns at once.
                _profileCmdsEvent.Reset();

                // Clone the list to avoid modifying it since we need
                // to check the count in the event an ack is received.
                cmds = new Dictionary<String, String>(cmds);
            }

            // OP-2442: Use Bulk send instead of queuing, avoids buffer overrun in critical situations (Rev D Chum, v1.6.MINE connection)
            if (_binaryMsgStream is SCFBinaryMsgStream)
            {
                ((SCFBinaryMsgStream)_binaryMsgStream).QueueSentMessages = false;
            }

            // Stops at once if the transport has been disposed, without waiting for replies.
            foreach (var pair in cmds)
            {
                if (_binaryMsgStream.IsDisposed)
                    return;

                _stringMsgStream.Send(pair.Key + " " + pair.Value);
            }

            // Restore message queue for immediate messages.
            if (_binaryMsgStream is SCFBinaryMsgStream)
            {
                ((SCFBinaryMsgStream)_binaryMsgStream).QueueSentMessages = true;
            }

            // The wait is 2 ms per parameter still pending, at least 750 ms: 100 pending waits 750
            // ms, 500 pending waits 1000 ms.
            int timeout = Math.Max(750, _profileCmds.Count * 2);
            bool timedOut = !_profileCmdsEvent.WaitOne(timeout);
            
            lock (_profileCmdsLock)
            {
                if (!timedOut)
                {
                    // On success the pending set is cleared so later replies do not touch it.
                    _profileCmds = null;
                }
                else
                {
                    StringBuilder failedCommands = new StringBuilder();
                    failedCommands.AppendFormat("Failed to send {0} profile parameters:", _profileCmds.Count);
                    foreach (var pair in _profileCmds)
                    {
                        failedCommands.Append("\r\n    " + pair.Key + " " + pair.Value);
                    }
                    Logger.Warn(failedCommands.ToString());
                }
            }

            if (timedOut && resend)
            {
                // The leftover set becomes the pending set of the retry; if the retry also times
                // out it is logged again and stays pending, and later replies keep pruning it.
                SendCommands(_profileCmds, false);  // resend once
            }
        }
        #region Parse ConnTest

        /// <summary>
        /// The reply is a comma-separated list of ConnTestFiberState names, matched ignoring case,
        /// giving one state per fiber in order; an unknown name makes Enum.Parse throw.
        /// </summary>
        public static ConnTestFiberState[] ParseConnTestFiberStates(string response)
        {
            List<ConnTestFiberState> states = new List<ConnTestFiberState>();
            foreach (String part in response.Split(','))
            {
                states.Add((ConnTestFiberState)Enum.Parse(typeof(ConnTestFiberState), part, true));
            }

            return states.ToArray();
        }

        #endregion
    }



}
