using System.Collections.Generic;
using EVTARA.FIT.Devices;
using EVTARA.FIT.USBPowerMeter.LocalInterfaceMessageParsers;

namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// The SCF frame types, and the tables that turn interface message names into device commands
    /// and into the names of the older message system (SmartFiberMessageTypes).
    /// </summary>
    public static class SCFMessageTypes
    {
        #region Frame types

        /// <summary>A live video frame ('V').</summary>
        public const byte VideoFrame = (byte)'V';

        /// <summary>A still image ('S').</summary>
        public const byte StillImageFrame = (byte)'S';

        /// <summary>The stored power meter data ('P').</summary>
        public const byte PowerMeterData = (byte)'P';

        /// <summary>A file: type byte, 13-byte name, then the data ('L').</summary>
        public const byte FileInfo = (byte)'L';

        /// <summary>A text reply ('T').</summary>
        public const byte TextFrame = (byte)'T';

        /// <summary>An inspection report, XML text ('I').</summary>
        public const byte InspectionReport = (byte)'I';

        /// <summary>A feature map ('F').</summary>
        public const byte FeatureMap = (byte)'F';

        /// <summary>A frame of the device's screen ('X').</summary>
        public const byte LCDFrame = (byte)'X';

        /// <summary>
        /// The high byte of the ushort header of a progress notice, which SCFByteStreamParser
        /// raises (never on the wire) while an 'F', 'I', 'L' or 'S' frame comes in; the low byte is
        /// the frame type.
        /// </summary>
        public const byte ProgressMessage = 0x50;

        #endregion

        #region Device commands

        /// <summary>
        /// The device command of each interface message name a host sends: the command words
        /// before the value, which SCFMessageProcessor appends (e.g. "Exposure" with 12.5 is sent
        /// as "LOWMAGEXPLIVE 12.5"; without a value the command asks for the setting). The device
        /// answers with the same words before '=', which SCFMessageProcessor turns back into the
        /// name. A name that is not here is not sent. Entries holding {0} are format strings;
        /// AdHocCommand sends its text as it is.
        /// </summary>
        public static readonly IDictionary<string, string> DeviceCommandMap = new Dictionary<string, string>
        {
            // Identity, status, time
            { InterfaceMessageMap.Model, SCFDeviceCommands.Model },
            { InterfaceMessageMap.SerialNumber, SCFDeviceCommands.SerialNo },
            { InterfaceMessageMap.FirmwareVersion, SCFDeviceCommands.Version },
            { InterfaceMessageMap.Label, SCFDeviceCommands.Label },
            { InterfaceMessageMap.HardwareAssembly, SCFDeviceCommands.HardwareAssembly },
            { InterfaceMessageMap.HardwareVersion, SCFDeviceCommands.HardwareVersion },
            { InterfaceMessageMap.Status, SCFDeviceCommands.Status },
            { InterfaceMessageMap.DeviceTime, SCFDeviceCommands.DeviceTime },
            { InterfaceMessageMap.DateTime, SCFDeviceCommands.RTC + " " + SCFDeviceCommands.EPOCH },
            { InterfaceMessageMap.Speed, SCFDeviceCommands.USP },
            { InterfaceMessageMap.Reset, SCFDeviceCommands.Reset },
            { InterfaceMessageMap.ResetUSB, SCFDeviceCommands.ResetUSB },
            { InterfaceMessageMap.AdHocCommand, string.Empty },
            { InterfaceMessageMap.USBAppState, SCFDeviceCommands.USBAppState },
            { InterfaceMessageMap.AppState, SCFDeviceCommands.App },
            { InterfaceMessageMap.Language, SCFDeviceCommands.Language },

            // Echo fences
            { InterfaceMessageMap.Echo, SCFDeviceCommands.Echo },
            { InterfaceMessageMap.EchoLoadCalibrationsComplete, SCFDeviceCommands.Echo },
            { InterfaceMessageMap.EchoSaveCalibrationComplete, SCFDeviceCommands.Echo },
            { InterfaceMessageMap.EchoLoadWavelengthsComplete, SCFDeviceCommands.Echo },
            { InterfaceMessageMap.EchoUpdateWavelengthComplete, SCFDeviceCommands.Echo },
            { InterfaceMessageMap.EchoLoadProfileMapComplete, SCFDeviceCommands.Echo },
            { InterfaceMessageMap.EchoLoadConnectorMapComplete, SCFDeviceCommands.Echo },
            { InterfaceMessageMap.EchoLoadConnectorTestComplete, SCFDeviceCommands.Echo },
            { InterfaceMessageMap.EchoLoadImportFileComplete, SCFDeviceCommands.Echo },
            { InterfaceMessageMap.EchoRunInspectionComplete, SCFDeviceCommands.Echo },
            { InterfaceMessageMap.EchoSyncDateTimeComplete, SCFDeviceCommands.Echo },

            // Unlock and features enabled by code
            { InterfaceMessageMap.Unlock, SCFDeviceCommands.Unlock },
            { InterfaceMessageMap.UnlockChallenge, SCFDeviceCommands.Unlock },
            { InterfaceMessageMap.UnlockResponse, SCFDeviceCommands.ChallengeResponse },
            { InterfaceMessageMap.EnablePassFail, SCFDeviceCommands.PassFail },
            { InterfaceMessageMap.PassFailEnabled, SCFDeviceCommands.PassFail },
            { InterfaceMessageMap.EnableFCMobile, SCFDeviceCommands.FCMobile },
            { InterfaceMessageMap.FCMobileEnabled, SCFDeviceCommands.FCMobile },
            { InterfaceMessageMap.EnableUSBVideo, SCFDeviceCommands.USBVideo },
            { InterfaceMessageMap.USBVideoEnabled, SCFDeviceCommands.USBVideo },

            // Upload, firmware, files
            { InterfaceMessageMap.UploadRequest, SCFDeviceCommands.Upload },
            { InterfaceMessageMap.UploadPayload, SCFDeviceCommands.Upload },
            { InterfaceMessageMap.FlashFirmware, SCFDeviceCommands.Flash },
            { InterfaceMessageMap.TinyCommand, SCFDeviceCommands.Tiny },
            { InterfaceMessageMap.SaveBitmaps, SCFDeviceCommands.SaveBitmaps },
            { InterfaceMessageMap.SaveFonts, SCFDeviceCommands.SaveFonts },
            { InterfaceMessageMap.SaveStrings, SCFDeviceCommands.SaveStrings },
            { InterfaceMessageMap.SaveBootBin, SCFDeviceCommands.SaveBootBin },
            { InterfaceMessageMap.SaveUpload, SCFDeviceCommands.SaveUpload },
            { InterfaceMessageMap.DirectoryListing, SCFDeviceCommands.DirectoryListing },
            { InterfaceMessageMap.CreateDirectory, SCFDeviceCommands.SDCARD + " " + SCFDeviceCommands.MKDIR },
            { InterfaceMessageMap.DeleteFileDir, SCFDeviceCommands.SDCARD + " " + SCFDeviceCommands.DEL },
            { InterfaceMessageMap.FileGet, SCFDeviceCommands.FileGet },
            { InterfaceMessageMap.NeedsUpdate, "UPDATE" },
            { InterfaceMessageMap.NeedsWifiUpdate, "UPDATE_WIFI" },
            { InterfaceMessageMap.UpdateWifi, SCFDeviceCommands.WifiUpdate },
            { InterfaceMessageMap.UpdateInProgress, SCFDeviceCommands.UpdateInProgress },

            // Camera and video
            { InterfaceMessageMap.Video, SCFDeviceCommands.Video },
            { InterfaceMessageMap.Capture, SCFDeviceCommands.Capture },
            { InterfaceMessageMap.Exposure, CalParams.LowMagExpLive },
            { InterfaceMessageMap.HighExposure, CalParams.HighMagExpLive },
            { InterfaceMessageMap.LowExposureStill, CalParams.LowMagExpStill },
            { InterfaceMessageMap.HighExposureStill, CalParams.HighMagExpStill },
            { InterfaceMessageMap.Exp0Shutter, SCFDeviceCommands.Exp0Shutter },
            { InterfaceMessageMap.Exp1000Shutter, SCFDeviceCommands.Exp1000Shutter },
            { InterfaceMessageMap.Magnification, SCFDeviceCommands.Mag },
            { InterfaceMessageMap.LiveFrameSize, SCFDeviceCommands.LiveFrameSize },
            { InterfaceMessageMap.ForceUSBFS, SCFDeviceCommands.ForceUsbFS },
            { InterfaceMessageMap.USBConnectMode, SCFDeviceCommands.USBConnectMode },
            { InterfaceMessageMap.HSFailure, SCFDeviceCommands.HSFailure },
            { InterfaceMessageMap.ResetCount, SCFDeviceCommands.ResetCount },
            { InterfaceMessageMap.EnhanceUSBContrast, SCFDeviceCommands.EnhanceUSBContrast },
            { InterfaceMessageMap.FiberTracking, SCFDeviceCommands.FiberTracking },
            { InterfaceMessageMap.CenterTracking, SCFDeviceCommands.CenterTracking },
            { InterfaceMessageMap.FiberCenter, SCFDeviceCommands.FiberCenter },
            { InterfaceMessageMap.FindCenterOnCapture, SCFDeviceCommands.FindCenterOnCapture },
            { InterfaceMessageMap.SendFocus, SCFDeviceCommands.SendFocus },
            { InterfaceMessageMap.AdvancedFocus, SCFDeviceCommands.AdvancedFocus },
            { InterfaceMessageMap.StillImageCaptureType, SCFDeviceCommands.StillImageMag },
            { InterfaceMessageMap.CaptureButtonMode, CalParams.CaptureButtonMode },
            { InterfaceMessageMap.SupportsRepeatedCapture, SCFDeviceCommands.SupportsRepeatedCapture },
            { InterfaceMessageMap.SaveCameraBuffer, SCFDeviceCommands.CamBuffer },
            { InterfaceMessageMap.GreenThreshold, SCFDeviceCommands.GreenThreshold },
            { InterfaceMessageMap.YellowThreshold, SCFDeviceCommands.YellowThreshold },
            { InterfaceMessageMap.LEDNormalize, SCFDeviceCommands.LEDNormalize },
            { InterfaceMessageMap.Memory, SCFDeviceCommands.Memory },

            // Fiber geometry
            { InterfaceMessageMap.PanX, SCFDeviceCommands.PanX },
            { InterfaceMessageMap.PanY, SCFDeviceCommands.PanY },
            { InterfaceMessageMap.UMPerPixel, CalParams.UMPerPixel },
            { InterfaceMessageMap.FiberKind, SCFDeviceCommands.FiberKind },
            { InterfaceMessageMap.CladdingDiameter, CalParams.CladdingDiam },
            { InterfaceMessageMap.CoreDiameter, CalParams.CoreDiam },
            { InterfaceMessageMap.NTSCFiberKind, NTSCCommands.NTSC_FiberKind },
            { InterfaceMessageMap.NTSCCladdingDiameter, NTSCCommands.NTSC_CladdingDiameter },
            { InterfaceMessageMap.NTSCMicronsPerPixel, NTSCCommands.NTSC_UMPerPixel },
            { InterfaceMessageMap.IsNoAnalogBufeo, NTSCCommands.NTSC_Support },

            // Tip calibrations
            { InterfaceMessageMap.Calibrations, SCFDeviceCommands.Calibrations },
            { InterfaceMessageMap.UpdateCalibrationParameter, SCFDeviceCommands.Calibrations },
            { InterfaceMessageMap.MarkCalibrationInactive, SCFDeviceCommands.Calibrations },
            { InterfaceMessageMap.SelectCalibration, SCFDeviceCommands.SelectCalibration },
            { InterfaceMessageMap.SelectedCalibrationIndex, SCFDeviceCommands.SelectCalibration },
            { InterfaceMessageMap.AutoLightCalEnabled, SCFDeviceCommands.AutoLightCal },
            { InterfaceMessageMap.AutoSizeAndLightCalEnabled, SCFDeviceCommands.AutoSizeAndLightCal },

            // Inspection
            { InterfaceMessageMap.TestFiber, SCFDeviceCommands.Test },
            { InterfaceMessageMap.ProfileSet, SCFDeviceCommands.Profiles },
            { InterfaceMessageMap.InspectOutsideZones, SCFDeviceCommands.InspectOutsideZones },
            { InterfaceMessageMap.MinCentrationUM, SCFDeviceCommands.MinCentrationUM },
            { InterfaceMessageMap.TestedImageOverlays, SCFDeviceCommands.OverlayMode },
            { InterfaceMessageMap.ShowCenteringLimit, SCFDeviceCommands.ShowCenteringLimit },
            { InterfaceMessageMap.TestOnAutoFocus, SCFDeviceCommands.TestOnAutoFocus },

            // Focus and pan motors
            { InterfaceMessageMap.AutoFocus, SCFDeviceCommands.AutoFocus },
            { InterfaceMessageMap.AutoFocusCount, SCFDeviceCommands.AutoFocusCount },
            { InterfaceMessageMap.AutoFocusOnInsert, SCFDeviceCommands.AutoFocusOnInsert },
            { InterfaceMessageMap.NotifyAFOnInsert, SCFDeviceCommands.NotifyAFOnInsert },
            { InterfaceMessageMap.FocusMotorMoveRel, SCFDeviceCommands.FocusMotor + " MOVEREL" },
            { InterfaceMessageMap.FocusMotorEnable, SCFDeviceCommands.FocusMotor + " ENABLE" },
            { InterfaceMessageMap.FocusMotorDisable, SCFDeviceCommands.FocusMotor + " DISABLE" },
            { InterfaceMessageMap.FocusMotorCalibrate, SCFDeviceCommands.CalibrateFocusMotor },
            { InterfaceMessageMap.FocusMotorStepCount, SCFDeviceCommands.FocusMotorStepCount },
            { InterfaceMessageMap.PhysicalPanX, SCFDeviceCommands.PanMotor },
            { InterfaceMessageMap.AutoPanX, SCFDeviceCommands.AutoPan },
            { InterfaceMessageMap.ChamferFocusOffset, SCFDeviceCommands.ChamferView + " OFFSET" },
            { InterfaceMessageMap.ChamferFocusMove, SCFDeviceCommands.ChamferView + " MOVE" },

            // LCD remote and touch screen
            { InterfaceMessageMap.LCDStreamState, SCFDeviceCommands.LCDStreamState },
            { InterfaceMessageMap.LCDCommandType, SCFDeviceCommands.TouchScreenCommand + " TYPE" },
            { InterfaceMessageMap.LCDScreenX, SCFDeviceCommands.TouchScreenCommand + " X" },
            { InterfaceMessageMap.LCDScreenY, SCFDeviceCommands.TouchScreenCommand + " Y" },
            { InterfaceMessageMap.LCDCommandExecute, SCFDeviceCommands.TouchScreenCommand + " EXECUTE" },

            // Handset power
            { InterfaceMessageMap.BatteryLevel, SCFDeviceCommands.BatteryLevel },
            { InterfaceMessageMap.BatteryLevelVolts, SCFDeviceCommands.BatteryVolts },
            { InterfaceMessageMap.BatteryChargeState, SCFDeviceCommands.BatteryChargeState },
            { InterfaceMessageMap.BatteryHealth, SCFDeviceCommands.BatteryHealth },
            { InterfaceMessageMap.AutoOff_OnBattery, SCFDeviceCommands.Timeout + " 0 AUTOOFF" },
            { InterfaceMessageMap.AutoOff_OnPower, SCFDeviceCommands.Timeout + " 1 AUTOOFF" },
            { InterfaceMessageMap.Screensaver_OnBattery, SCFDeviceCommands.Timeout + " 0 SCREENSAVER" },
            { InterfaceMessageMap.Screensaver_OnPower, SCFDeviceCommands.Timeout + " 1 SCREENSAVER" },

            // Stored images
            { InterfaceMessageMap.ImportCount, SCFDeviceCommands.ImageStore + " COUNT" },
            { InterfaceMessageMap.ImportDirectory, SCFDeviceCommands.ImageStore + " DIR" },
            { InterfaceMessageMap.ImportGroupDirectory, SCFDeviceCommands.ImageStore + " GROUPDIR" },
            { InterfaceMessageMap.ImportGet, SCFDeviceCommands.ImageStore + " GET" },
            { InterfaceMessageMap.ImportDelete, SCFDeviceCommands.ImageStore + " DEL" },
            { InterfaceMessageMap.ImportLock, SCFDeviceCommands.ImageStore + " LOCK" },
            { InterfaceMessageMap.ImportUnlock, SCFDeviceCommands.ImageStore + " UNLOCK" },

            // Profiles stored on a handset
            { InterfaceMessageMap.ProfilesMap, SCFDeviceCommands.Profiles },
            { InterfaceMessageMap.ProfileCount, SCFDeviceCommands.Profiles + " COUNT" },
            { InterfaceMessageMap.ProfileGet, SCFDeviceCommands.Profiles + " GET" },
            { InterfaceMessageMap.ProfilePut, SCFDeviceCommands.Profiles + " SAVEUPL" },
            { InterfaceMessageMap.ProfileDelete, SCFDeviceCommands.Profiles + " DEL" },
            { InterfaceMessageMap.AppliedProfile, SCFDeviceCommands.Profiles + " APPLY" },

            // Connector definitions and the connector test
            { InterfaceMessageMap.ConnectorMap, SCFDeviceCommands.Connector },
            { InterfaceMessageMap.ConnectorCount, SCFDeviceCommands.Connector + " COUNT" },
            { InterfaceMessageMap.ConnectorGet, SCFDeviceCommands.Connector + " GET" },
            { InterfaceMessageMap.ConnectorPut, SCFDeviceCommands.Connector + " SAVEUPL" },
            { InterfaceMessageMap.ConnectorDelete, SCFDeviceCommands.Connector + " DEL" },
            { InterfaceMessageMap.ConnectorHandle, SCFDeviceCommands.Connector + " APPLY" },
            { InterfaceMessageMap.GetConnectorTest, SCFDeviceCommands.ConnectorTestStatus + " GET" },
            { InterfaceMessageMap.GetConnectorImage, SCFDeviceCommands.ConnectorTestStatus + " SENDSTITCH" },

            // Power meter on a handset
            { InterfaceMessageMap.IsOPMConnected, SCFDeviceCommands.OPMCxnStatus },
            { InterfaceMessageMap.OPMType, SCFDeviceCommands.OPMType },
            { InterfaceMessageMap.LoadOPMData, SCFDeviceCommands.PowerMeterData },
            { InterfaceMessageMap.DeleteOPMData, SCFDeviceCommands.PowerMeterData },
            { InterfaceMessageMap.OPMCalExpDate, SmartFiberOPMCalCommands.OPMCalExpDate },
            { InterfaceMessageMap.ReadingValues, SmartFiberDeviceOPMCommands.OPMRead },
            { InterfaceMessageMap.Wavelength, SmartFiberDeviceOPMCommands.OPMFunc + " " + SmartFiberDeviceOPMCommands.WaveSel },
            { InterfaceMessageMap.AutoWavelengthMode, SmartFiberDeviceOPMCommands.OPMFunc + " " + SmartFiberDeviceOPMCommands.AutoWave },
            { InterfaceMessageMap.SetAutoWaveMode, SmartFiberDeviceOPMCommands.OPMFunc + " " + SmartFiberDeviceOPMCommands.AutoWave },
            { InterfaceMessageMap.Threshold, SmartFiberDeviceOPMCommands.OPMFunc + " " + SmartFiberDeviceOPMCommands.Threshold },
            { InterfaceMessageMap.NumWavelengths, SmartFiberDeviceOPMCommands.OPMFunc + " " + SmartFiberDeviceOPMCommands.NumWavelengths },
            { InterfaceMessageMap.SetReference, SmartFiberDeviceOPMCommands.OPMFunc + " " + SmartFiberDeviceOPMCommands.SetRef },
            { InterfaceMessageMap.AddStoredWavelength, SmartFiberDeviceOPMCommands.OPMFunc + " " + SmartFiberDeviceOPMCommands.AddWave },
            { InterfaceMessageMap.DelStoredWavelength, SmartFiberDeviceOPMCommands.OPMFunc + " " + SmartFiberDeviceOPMCommands.DelWave },
            { InterfaceMessageMap.StoredWavelengths, SmartFiberDeviceOPMCommands.OPMWave },
            { InterfaceMessageMap.UpdateWavelengthParameter, SmartFiberDeviceOPMCommands.OPMWave },
            { InterfaceMessageMap.SendCalCommand, SmartFiberOPMCalCommands.OPMCalResistor },
            { InterfaceMessageMap.SendUpperCalCommand, SmartFiberOPMCalCommands.OPMCalUpper },
            { InterfaceMessageMap.SendWaveCalCommand, SmartFiberOPMCalCommands.OPMCalWavelength },
            { InterfaceMessageMap.SendUpperCalComplete, SmartFiberOPMCalCommands.OPMCalUpperComplete },
            { InterfaceMessageMap.SendWaveCalComplete, SmartFiberOPMCalCommands.OPMCalWavlengthComplete },
        };

        #endregion

        #region Older message names

        /// <summary>
        /// The interface message name of each SmartFiberMessageTypes name: the field's own name
        /// (e.g. SmartFiberMessageTypes.Exposure is "Exposure").
        /// </summary>
        public static readonly IDictionary<MessageType, string> LegacyNamesMap = SmartFiberMessageTypes.NamesMap;

        /// <summary>
        /// The reverse of <see cref="LegacyNamesMap"/>: the SmartFiberMessageTypes name of an
        /// interface message name, for the names that have one.
        /// </summary>
        public static readonly IDictionary<string, MessageType> ReverseLegacyNamesMap = SmartFiberMessageTypes.ReverseNamesMap;

        #endregion
    }
}
