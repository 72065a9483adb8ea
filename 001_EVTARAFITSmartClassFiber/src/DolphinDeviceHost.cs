/*
 * Represents one USB fiber-inspection device on top of a device interface that the base class
 * manages. The constructor builds typed proxies for properties, commands, functions and events,
 * registers them with the base class, and routes device events to the public .NET events. It then
 * connects, replaces the reported model string with an alias, and fetches feature flags and
 * pass/fail thresholds. Most getters return the cached value if there is one; otherwise they query
 * the device with a timeout, log a timeout, and return a fixed default. Feature checks branch on
 * _deviceType and firmware version. Calibrations are written one parameter at a time with retries,
 * and _lastSentCalIndex links the exposure setters to SelectCalibration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Devices;
using EVTARA.FIT.SmartClassFiber.Firmware;
using EVTARA.FIT.Logging;
using EVTARA.FIT.DotNetCommons;

namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// Object that represents a Dolphin USB device.  This device only supports
    /// access to its inspection.
    /// </summary>
    /// <remarks>
    /// NOTE: All "==" references for Version types should remain the same
    /// regardless of whatever build numbers are appended to them. This is
    /// to make it easier to track the applicability of any given version
    /// and is consistent with core Windows versioning scheme.
    /// </remarks>
    public class DolphinDeviceHost : SCFDeviceHostBase, IDisposable
    {
        #region Private member variables

        /// <summary>
        /// Max wait time to load calibrations.
        /// </summary>
        private const int LoadCalsTimeout = 10000;
        /// <summary>
        /// Wait per attempt for each calibration parameter write in SendCalibrationParameter. That
        /// method tries four times, so one parameter can wait up to 4 × 2000 = 8000 before it
        /// reports failure.
        /// </summary>
        private const int SaveCalsTimeout = 2000;

        /// <summary>
        /// Device-side flag for repeated capture. It is read at most once, because the result is
        /// stored in _supportsRepeatedCapture and that field is checked first.
        /// </summary>
        private ReadOnlyDeviceProperty<bool> _SupportsRepeatedCapture;
        /// <summary>
        /// Protected so derived hosts can reach the video state directly. Its PropertyChanged is
        /// relayed as LiveVideoModeChanged.
        /// </summary>
        protected DeviceProperty<bool> _Video;
        /// <summary>
        /// Each DeviceProperty wraps one named value on the device. The public properties below
        /// query it only while ValueInitialized is false and otherwise return the cached Value.
        /// </summary>
        private DeviceProperty<double> _Exposure;
        private DeviceProperty<double> _HighExposure;
        private DeviceProperty<double> _HighExposureStill;
        private DeviceProperty<double> _LowExposureStill;
        /// <summary>
        /// Changes to this property go through _Magnification_PropertyChanged, which raises
        /// MagnificationChanged and, at high zoom, refreshes the pan values.
        /// </summary>
        private DeviceProperty<ZoomLevel> _Magnification;
        private DeviceProperty<FiberTracking> _FiberTracking;
        private DeviceProperty<bool> _CenterTracking;
        private DeviceProperty<LiveVideoParameters> _LiveFrameSize;
        private DeviceProperty<bool> _ForceUSBFS;
        private DeviceProperty<double> _NTSCCladdingDiameter;
        private DeviceProperty<string> _NTSCFiberKind;
        private DeviceProperty<double> _NTSCMicronsPerPixel;
        private DeviceProperty<bool> _isNoAnalogBufeo;
        private DeviceProperty<ImageContrast> _EnhanceUSBContrast;
        private DeviceProperty<bool> _FindCenterOnCapture;
        private DeviceProperty<bool> _SendFocus;
        private DeviceProperty<StillImageCaptureType> _StillImageCapture;
        private DeviceProperty<CaptureButtonMode> _CaptureButtonMode;
        /// <summary>
        /// Pan properties can be re-read on demand by UpdatePanXY and by the magnification change
        /// handler, not only on first access.
        /// </summary>
        private DeviceProperty<int> _PanY;
        private DeviceProperty<int> _PanX;
        private DeviceProperty<double> _UMPerPixel;
        private DeviceProperty<double> _CladdingDiameter;
        private DeviceProperty<double> _CoreDiameter;
        private DeviceProperty<string> _FiberKind;
        private DeviceProperty<FiberCenter> _FiberCenter;
        private DeviceProperty<bool> _InspectOutsideZones;

        private ReadOnlyDeviceProperty<bool> _FCMobileEnabled;
        private ReadOnlyDeviceProperty<bool> _PassFailEnabled;
        private ReadOnlyDeviceProperty<bool> _USBVideoEnabled;
        private ReadOnlyDeviceProperty<bool> _HSFailure;
        private ReadOnlyDeviceProperty<int> _ResetCount;
        private ReadOnlyDeviceProperty<int> _GreenThreshold;
        private ReadOnlyDeviceProperty<int> _YellowThreshold;
        /// <summary>
        /// Its changes are relayed as a "USBAppState" property notification on this host. The relay
        /// is wired in the constructor.
        /// </summary>
        private ReadOnlyDeviceProperty<USBAppState> _usbAppState;
        /// <summary>
        /// Written only through SetUSBConnectMode, which skips the write for SCFDeviceType.Chum.
        /// </summary>
        private DeviceProperty<USBConnectMode> _USBConnectMode;

        private DeviceCommand _Reset;
        private DeviceCommand _Capture;
        private DeviceCommand _Calibrations;
        /// <summary>
        /// Sent only when the index differs from _lastSentCalIndex, so repeated selects of the same
        /// slot produce no device traffic.
        /// </summary>
        private DeviceCommand<int> _SelectCalibration;

        /// <summary>
        /// Takes a "slot PARAMETER value" command string and returns the calibration the device
        /// echoes back. Both MarkCalibrationInactive and SendCalibrationParameter use it.
        /// </summary>
        private DeviceFunction<StoredCalibration, string> _UpdateCalibrationParameter;
        private DeviceCommand<SCFInspectionProfile> _setProfileCmd;
        private DeviceCommand _testFiberCmd;

        private DeviceCommand<string> _EnablePassFail;
        private DeviceCommand<string> _EnableFCMobile;
        private DeviceCommand<string> _EnableUSBVideo;

        /// <summary>
        /// Waited on after _Calibrations is executed. Given the marker
        /// "CALIBRATIONS_LOAD_COMPLETE", it yields the full calibration dictionary keyed by slot
        /// index.
        /// </summary>
        private DeviceFunction<Dictionary<int, StoredCalibration>, string> _EchoLoadCalibrationsComplete;
        private DeviceFunction<bool, string> _EchoSaveCalibrationComplete;
        private DeviceFunction<ImportedImagePackage, string> _EchoRunInspectionComplete;

        private DeviceEvent<VideoImage> _VideoFrameReceivedEvent;
        private DeviceEvent<byte> _MagButtonPressedEvent;
        private DeviceEvent<byte> _CaptureButtonPressedEvent;
        private DeviceEvent<VideoImage> _StillImageReceivedEvent;
        /// <summary>
        /// Runs LED normalization. NormalizeLED clears both shutter caches after it, because the
        /// shutter values change with normalization.
        /// </summary>
        private DeviceFunction<LEDNormalizeResult> _LEDNormalize;
        /// <summary>
        /// Reads one byte from a device memory location; the int argument is the location.
        /// </summary>
        private DeviceFunction<byte, int> _Memory;
        /// <summary>
        /// Cached shutter readings. NormalizeLED clears them so the next read of Exp0Shutter or
        /// Exp1000Shutter goes back to the device.
        /// </summary>
        private ReadOnlyDeviceProperty<int> _Exp0Shutter;
        private ReadOnlyDeviceProperty<int> _Exp1000Shutter;

        /// <summary>
        /// The event that occurs when a new feature map is available.
        /// </summary>
        private DeviceEvent<VideoImage> _featureMapReceivedDeviceEvent;

        /// <summary>
        /// The event that occurs when an inspection result is available.
        /// </summary>
        private DeviceEvent<string> _inspectionResultReceivedDeviceEvent;

        /// <summary>
        /// The event that occurs when a test has finished.
        /// </summary>
        private DeviceEvent<ImportedImagePackage> _testFinishedDeviceEvent;

        /// <summary>
        /// The event that occurs when new still image available.
        /// </summary>
        private DeviceEvent<Tuple<int, int>> _stillImageProgressEvent;

        /// <summary>
        /// The event that occurs when new feature map is available.
        /// </summary>
        private DeviceEvent<Tuple<int, int>> _featureMapProgressEvent;

        /// <summary>
        /// The event that occurs when new inspection result is available.
        /// </summary>
        private DeviceEvent<Tuple<int, int>> _inspectionXmlProgressEvent;

        /// <summary>
        /// Fetches the camera buffer as a file. The nullable ZoomLevel argument is null when the
        /// caller gives no magnification.
        /// </summary>
        private DeviceFunction<SmartFiberFile, ZoomLevel?> _getCamBuf;
        /// <summary>
        /// Tri-state cache. Null means not yet known. The constructor presets true for some device
        /// types, and SupportsRepeatedCapture fills it from the device on first read for the rest.
        /// </summary>
        private bool? _supportsRepeatedCapture;
        /// <summary>
        /// The profile most recently given to SetProfile. It is compared by reference to skip a
        /// resend of the same instance.
        /// </summary>
        private SCFInspectionProfile _profile;
        /// <summary>
        /// Copied from each TestFinished package before the event is raised.
        /// </summary>
        private TestErrorCode _testErrorCode;

        /// <summary>
        /// Replaced on every LoadCalibrations call, even when the load failed or returned null.
        /// MarkCalibrationInactive indexes into it, so a load that included the slot must come
        /// first.
        /// </summary>
        public Dictionary<int, StoredCalibration> DeviceCalibrations
        {
            get; private set;
        }

        /// <summary>
        /// Every public event below is raised by a handler wired in the constructor. Each handler
        /// checks for subscribers first, so nothing is built when no one listens.
        /// </summary>
        public event EventHandler<VideoImageEventArgs> NewVideoFrame;
        public event EventHandler<VideoImageEventArgs> NewStillImage;
        public event EventHandler<VideoImageEventArgs> FeatureMapReceived;
        public event EventHandler<InspectionReportEventArgs> InspectionResultReceived;
        public event Action MagnificationChanged;
        public event Action CaptureButtonPressed;
        public event Action MagnificationButtonPressed;
        public event Action LiveVideoModeChanged;
        public event EventHandler<ImportedImagePackage> TestFinished;
        public event EventHandler<ProgressEventArgs> StillImageProgress;
        public event EventHandler<ProgressEventArgs> FeatureMapProgress;
        public event EventHandler<ProgressEventArgs> InspectionXmlProgress;

        /// <summary>
        /// Returns the cached value without querying. It depends on the constructor's
        /// GREENTHRESHOLD request having been answered; before that it holds whatever the
        /// uninitialized property reports.
        /// </summary>
        public int GreenThreshold
        {
            get { return _GreenThreshold.Value; }
        }

        /// <summary>
        /// Same as GreenThreshold, filled by the constructor's YELLOWTHRESHOLD request.
        /// </summary>
        public int YellowThreshold
        {
            get { return _YellowThreshold.Value; }
        }

        #endregion

        /// <summary>
        /// Slot index last sent by SelectCalibration; -1 means none is known. Every exposure setter
        /// resets it to -1, so the next SelectCalibration is sent even for the same index. For
        /// example, select 2, set Exposure, then select 2 again: the second select is sent.
        /// </summary>
        private int _lastSentCalIndex = -1;

        /// <summary>
        /// Initializes a new instance of the <see cref="DolphinDeviceHost"/> class.
        /// </summary>
        /// <param name="deviceInterface">A reference to the OnboardDeviceinterface from the old
        /// arcitecture <see cref="OnboardDeviceInterface" />.
        /// </param>
        public DolphinDeviceHost(SCFDeviceInterfaceBase deviceInterface)
            : base(deviceInterface)
        {
            //Initlizie the new architecture memebrs
            _Exp0Shutter = new ReadOnlyDeviceProperty<int>("Exp0Shutter", "Exp0Shutter", _deviceInterface, _abortAllWaitingHandle);
            // The proxies built with _abortAllWaitingHandle also receive the base class's abort
            // handle. Those built with only a name and interface do not.
            _Exp1000Shutter = new ReadOnlyDeviceProperty<int>("Exp1000Shutter", "Exp1000Shutter", _deviceInterface, _abortAllWaitingHandle);
            // The device-side name here is "VideoState", but the second name is "Video". For every
            // other property both names are the same.
            _Video = new DeviceProperty<bool>("VideoState", "Video", _deviceInterface, _abortAllWaitingHandle);
            _Exposure = new DeviceProperty<double>("Exposure", "Exposure", _deviceInterface);
            _HighExposure = new DeviceProperty<double>("HighExposure", "HighExposure", _deviceInterface);
            _LowExposureStill = new DeviceProperty<double>("LowExposureStill", "LowExposureStill", _deviceInterface);
            _HighExposureStill = new DeviceProperty<double>("HighExposureStill", "HighExposureStill", _deviceInterface);
            _Magnification = new DeviceProperty<ZoomLevel>("Magnification", "Magnification", _deviceInterface);
            _FiberTracking = new DeviceProperty<FiberTracking>("FiberTracking", "FiberTracking", _deviceInterface);
            _CenterTracking = new DeviceProperty<bool>("CenterTracking", "CenterTracking", _deviceInterface);
            _ForceUSBFS = new DeviceProperty<bool>("ForceUSBFS", "ForceUSBFS", _deviceInterface);
            _LiveFrameSize = new DeviceProperty<LiveVideoParameters>("LiveFrameSize", "LiveFrameSize", _deviceInterface);

            //NTSC
            _NTSCCladdingDiameter = new DeviceProperty<double>("NTSCCladdingDiameter", "NTSCCladdingDiameter", _deviceInterface);
            _NTSCFiberKind = new DeviceProperty<string>("NTSCFiberKind", "NTSCFiberKind", _deviceInterface);
            _NTSCMicronsPerPixel = new DeviceProperty<double>("NTSCMicronsPerPixel", "NTSCMicronsPerPixel", _deviceInterface);

            //BUFEO
            _isNoAnalogBufeo = new DeviceProperty<bool>("IsNoAnalogBufeo", "IsNoAnalogBufeo", _deviceInterface);

            _EnhanceUSBContrast = new DeviceProperty<ImageContrast>("EnhanceUSBContrast", "EnhanceUSBContrast", _deviceInterface);
            _SupportsRepeatedCapture = new ReadOnlyDeviceProperty<bool>("SupportsRepeatedCapture", "SupportsRepeatedCapture", _deviceInterface);
            _FindCenterOnCapture = new DeviceProperty<bool>("FindCenterOnCapture", "FindCenterOnCapture", _deviceInterface);
            _SendFocus = new DeviceProperty<bool>("SendFocus", "SendFocus", _deviceInterface);
            _StillImageCapture = new DeviceProperty<StillImageCaptureType>("StillImageCaptureType", "StillImageCaptureType", _deviceInterface);

            //BOTO
            _CaptureButtonMode = new DeviceProperty<CaptureButtonMode>("CaptureButtonMode", "CaptureButtonMode", _deviceInterface);

            _PanX = new DeviceProperty<int>("PanX", "PanX", _deviceInterface);
            _PanY = new DeviceProperty<int>("PanY", "PanY", _deviceInterface);
            _UMPerPixel = new DeviceProperty<double>("UMPerPixel", "UMPerPixel", _deviceInterface);
            _CladdingDiameter = new DeviceProperty<double>("CladdingDiameter", "CladdingDiameter", _deviceInterface);
            _CoreDiameter = new DeviceProperty<double>("CoreDiameter", "CoreDiameter", _deviceInterface);
            _FiberKind = new DeviceProperty<string>("FiberKind", "FiberKind", _deviceInterface);
            _FiberCenter = new DeviceProperty<FiberCenter>("FiberCenter", "FiberCenter", _deviceInterface);
            _FCMobileEnabled = new ReadOnlyDeviceProperty<bool>("FCMobileEnabled", "FCMobileEnabled", _deviceInterface, _abortAllWaitingHandle);
            _PassFailEnabled = new ReadOnlyDeviceProperty<bool>("PassFailEnabled", "PassFailEnabled", _deviceInterface, _abortAllWaitingHandle);
            _USBVideoEnabled = new ReadOnlyDeviceProperty<bool>("USBVideoEnabled", "USBVideoEnabled", _deviceInterface, _abortAllWaitingHandle);
            _HSFailure = new ReadOnlyDeviceProperty<bool>("HSFailure", "HSFailure", _deviceInterface, _abortAllWaitingHandle);
            _ResetCount = new ReadOnlyDeviceProperty<int>("ResetCount", "ResetCount", _deviceInterface, _abortAllWaitingHandle);
            _setProfileCmd = new DeviceCommand<SCFInspectionProfile>("ProfileSet", _deviceInterface, _abortAllWaitingHandle);
            _testFiberCmd = new DeviceCommand("TestFiber", _deviceInterface, _abortAllWaitingHandle);
            _USBConnectMode = new DeviceProperty<USBConnectMode>("USBConnectMode", "USBConnectMode", _deviceInterface, _abortAllWaitingHandle);
            _InspectOutsideZones = new DeviceProperty<bool>("InspectOutsideZones", "InspectOutsideZones", _deviceInterface, _abortAllWaitingHandle);

            // Each proxy created above is handed to the base class with RegisterMember.
            // Registration order is not grouped by kind: properties, commands and functions are
            // mixed.
            RegisterMember(_InspectOutsideZones);
            RegisterMember(_USBConnectMode);
            RegisterMember(_ResetCount);

            RegisterMember(_Exp0Shutter);
            RegisterMember(_Exp1000Shutter);
            RegisterMember(_HSFailure);
            RegisterMember(_FCMobileEnabled);
            RegisterMember(_PassFailEnabled);
            RegisterMember(_USBVideoEnabled);

            RegisterMember(_FiberCenter);
            RegisterMember(_FiberKind);
            RegisterMember(_CoreDiameter);
            RegisterMember(_CladdingDiameter);
            RegisterMember(_UMPerPixel);
            RegisterMember(_PanX);
            RegisterMember(_PanY);
            RegisterMember(_CaptureButtonMode);
            RegisterMember(_StillImageCapture);
            RegisterMember(_SendFocus);
            RegisterMember(_FindCenterOnCapture);
            RegisterMember(_EnhanceUSBContrast);

            RegisterMember(_NTSCCladdingDiameter);
            RegisterMember(_NTSCFiberKind);
            RegisterMember(_NTSCMicronsPerPixel);

            RegisterMember(_isNoAnalogBufeo);

            RegisterMember(_LiveFrameSize);
            RegisterMember(_ForceUSBFS);
            RegisterMember(_FiberTracking);
            RegisterMember(_Magnification);
            RegisterMember(_Exposure);
            RegisterMember(_HighExposure);
            RegisterMember(_HighExposureStill);
            RegisterMember(_LowExposureStill);
            RegisterMember(_SupportsRepeatedCapture);
            RegisterMember(_setProfileCmd);
            RegisterMember(_testFiberCmd);

            RegisterMember(_CenterTracking);
            RegisterMember(_Video);
            // The thresholds are created and registered before the ad-hoc GREENTHRESHOLD and
            // YELLOWTHRESHOLD requests near the end of the constructor. This order lets those
            // replies find a registered property.
            _GreenThreshold = new ReadOnlyDeviceProperty<int>("GreenThreshold", "GreenThreshold", _deviceInterface, _abortAllWaitingHandle);
            _YellowThreshold = new ReadOnlyDeviceProperty<int>("YellowThreshold", "YellowThreshold", _deviceInterface, _abortAllWaitingHandle);
            RegisterMember(_GreenThreshold);
            RegisterMember(_YellowThreshold);

            // Built from the constructor parameter deviceInterface rather than the
            // _deviceInterface field used elsewhere.
            _usbAppState = new ReadOnlyDeviceProperty<USBAppState>("USBAppState", "USBAppState", deviceInterface, _abortAllWaitingHandle);
            // Relays device-side changes as a host-level "USBAppState" notification, so anything
            // bound to this host sees the change without subscribing to the proxy.
            _usbAppState.PropertyChanged += (object o, PropertyChangedEventArgs<USBAppState> e) =>
            {
                NotifyPropertyChanged("USBAppState");
            };
            RegisterMember(_usbAppState);

            // These four commands are built without the abort handle. _Reset, _Capture,
            // _Calibrations and _SelectCalibration have no RegisterMember call here.
            _Reset = new DeviceCommand("Reset", _deviceInterface);
            _Capture = new DeviceCommand("Capture", _deviceInterface);
            _Calibrations = new DeviceCommand("Calibrations", _deviceInterface);
            _SelectCalibration = new DeviceCommand<int>("SelectCalibration", _deviceInterface);
            _LEDNormalize = new DeviceFunction<LEDNormalizeResult>("LEDNormalize", _deviceInterface, _abortAllWaitingHandle);
            _Memory = new DeviceFunction<byte, int>("Memory", _deviceInterface, _abortAllWaitingHandle);
            // The device-side name is "SaveCameraBuffer". GetCameraBuffer calls it with or without
            // a magnification.
            _getCamBuf = new DeviceFunction<SmartFiberFile, ZoomLevel?>("SaveCameraBuffer", _deviceInterface, _abortAllWaitingHandle);

            RegisterMember(_Memory);
            RegisterMember(_LEDNormalize);
            RegisterMember(_getCamBuf);

            // Echo functions are waited on for a completion marker after a related command. Only
            // _EchoLoadCalibrationsComplete is executed in this class.
            _EchoLoadCalibrationsComplete = new DeviceFunction<Dictionary<int, StoredCalibration>, string>("EchoLoadCalibrationsComplete", _deviceInterface);
            _EchoSaveCalibrationComplete = new DeviceFunction<bool, string>("EchoSaveCalibrationComplete", _deviceInterface);
            _EchoRunInspectionComplete = new DeviceFunction<ImportedImagePackage, string>("EchoRunInspectionComplete", _deviceInterface);
            _UpdateCalibrationParameter = new DeviceFunction<StoredCalibration, string>("UpdateCalibrationParameter", _deviceInterface);
            _EnablePassFail = new DeviceCommand<string>("EnablePassFail", _deviceInterface);
            _EnableFCMobile = new DeviceCommand<string>("EnableFCMobile", _deviceInterface);
            _EnableUSBVideo = new DeviceCommand<string>("EnableUSBVideo", _deviceInterface);

            RegisterMember(_UpdateCalibrationParameter);
            RegisterMember(_EnableUSBVideo);
            RegisterMember(_EnablePassFail);
            RegisterMember(_EnableFCMobile);

            RegisterMember(_EchoRunInspectionComplete);
            RegisterMember(_EchoLoadCalibrationsComplete);
            RegisterMember(_EchoSaveCalibrationComplete);

            // Events are built with only a message name. Each one is registered below and then
            // given a handler that raises the matching public event.
            _VideoFrameReceivedEvent = new DeviceEvent<VideoImage>("VideoFrame");
            _CaptureButtonPressedEvent = new DeviceEvent<byte>("CaptureButtonPress");
            _MagButtonPressedEvent = new DeviceEvent<byte>("MagButtonPress");
            _StillImageReceivedEvent = new DeviceEvent<VideoImage>("StillImageCapture");
            _featureMapReceivedDeviceEvent = new DeviceEvent<VideoImage>("FeatureMap");
            _inspectionResultReceivedDeviceEvent = new DeviceEvent<string>("InspectionResult");
            _testFinishedDeviceEvent = new DeviceEvent<ImportedImagePackage>("TestFinished");
            _stillImageProgressEvent = new DeviceEvent<Tuple<int, int>>("StillImageCaptureProgress");
            _featureMapProgressEvent = new DeviceEvent<Tuple<int, int>>("FeatureMapProgress");
            _inspectionXmlProgressEvent = new DeviceEvent<Tuple<int, int>>("InspectionResultProgress");

            RegisterMember(_CaptureButtonPressedEvent);
            RegisterMember(_MagButtonPressedEvent);
            RegisterMember(_VideoFrameReceivedEvent);
            RegisterMember(_StillImageReceivedEvent);
            RegisterMember(_featureMapReceivedDeviceEvent);
            RegisterMember(_inspectionResultReceivedDeviceEvent);
            RegisterMember(_testFinishedDeviceEvent);
            RegisterMember(_stillImageProgressEvent);
            RegisterMember(_featureMapProgressEvent);
            RegisterMember(_inspectionXmlProgressEvent);

            // Handlers are attached before Connect(), so events or property changes that arrive
            // during connection already reach the public events.
            _Video.PropertyChanged += Video_PropertyChanged;
            _VideoFrameReceivedEvent.MessageReceived += _VideoFrameReceivedEvent_MessageReceived;
            _CaptureButtonPressedEvent.MessageReceived += _CaptureButtonPressedEvent_MessageReceived;
            _MagButtonPressedEvent.MessageReceived += _MagButtonPressedEvent_MessageReceived;
            _StillImageReceivedEvent.MessageReceived += _StillImageReceivedEvent_MessageReceived;
            _featureMapReceivedDeviceEvent.MessageReceived += featureMapEvent_MessageReceived;
            _inspectionResultReceivedDeviceEvent.MessageReceived += inspectionResultEvent_MessageReceived;
            _testFinishedDeviceEvent.MessageReceived += testFinishedDeviceEvent_MessageReceived;
            _stillImageProgressEvent.MessageReceived += stillImageProgressEvent_MessageReceived;
            _featureMapProgressEvent.MessageReceived += featureMapProgressEvent_MessageReceived;
            _inspectionXmlProgressEvent.MessageReceived += inspectionXmlProgressEvent_MessageReceived;

            // The magnification handler raises MagnificationChanged and may also trigger pan
            // queries.
            _Magnification.PropertyChanged += _Magnification_PropertyChanged;

            //Connect the device
            Connect();

            //Parse the model info string to provide a nicer, more descriptive alias
            var modelStr = this.Model;

            // The first matching branch wins, so the order of the tests matters. A model string
            // matching both the first test and a later one gets the first alias. Some branches
            // keep the interface's own ModelInfo, and the hardware-ID test is used only when no
            // substring matched. Nothing is renamed when Model is null, because SetModelInfo sits
            // inside this block.
            string alias = null;
            if (modelStr != null)
            {
                // Lowercased with the invariant culture, so the Contains tests ignore case the
                // same way under every culture.
                modelStr = modelStr.ToLowerInvariant();
                if (modelStr.Contains("delphin"))
                {
                    alias = "SC-F (PCM) ";
                }
                else if (modelStr.Contains("bufeo"))
                {
                    alias = "FBP-P5000i";
                }
                else if (modelStr.Contains("p5000i"))
                {
                    alias = "FBP-P5000i";
                }
                else if (modelStr.Contains("chum"))
                {
                    alias = "FBP-P1000i";
                }
                else if (modelStr.Contains("hd4i"))
                {
                    alias = "HD4iP";
                }
                //If the olp-82 string is found and other more specific strings exist with the name in it we still want that name
                else if (modelStr.Contains("olp-82"))
                {
                    if (alias == null)
                    {
                        alias = "OLP-82P";
                    }
                }
                //If the string contains fvai or fvdi then we want the name that the device originally reported since this can
                //be multiple things
                else if (modelStr.Contains("fvai") || modelStr.Contains("fvdi"))
                {
                    if (alias == null)
                    {
                        alias = deviceInterface.ModelInfo;
                    }
                }
                //If the string contains fiberchek then we want the name that the device originally reported since this can
                //be multiple things
                else if (modelStr.Contains("fiberchek"))
                {
                    if (alias == null)
                    {
                        alias = deviceInterface.ModelInfo;
                    }
                }
                else if (modelStr.Contains("sidewinder") || modelStr.Contains("viper"))
                {
                    // This branch keeps the device-reported ModelInfo without the null check used
                    // by the branches above.
                    alias = deviceInterface.ModelInfo;
                }
                else if (HardwareIDs.Dolphin.Contains(deviceInterface.HardwareID))
                {
                    alias = "FBP-P5000i";
                }
                else
                {
                    // Every non-null model string gets some alias, so SetModelInfo below always
                    // receives a non-null value when it is called.
                    alias = "Unknown";
                }

                //Set the model info for the interface
                deviceInterface.SetModelInfo(alias);
            }

            //If the device has failed to initalize we want to fail to open
            if (this.IsNotResponding)
            {
                // Disconnects when the base class reports the device unresponsive. The constructor
                // does not return early, so the queries below still run.
                Disconnect();
            }

            //Initially get this data
            bool temp;
            // Primes the pass/fail and USB video caches; the results are discarded. For device
            // types whose answer depends only on firmware version, these calls send nothing.
            GetPassFailEnabled(out temp);
            GetUSBVideoEnabled(out temp);            

            //Set the default mag to low mode. We should never return in high mag mode or it is not selectable by the user
            _AdHocCommand.Execute("MAG LOW");

            //Get the thresholds so that whenever results are available. We can determine whether to show the possibility of bad cleanings or not.
            _AdHocCommand.Execute("GREENTHRESHOLD");
            // Requests the yellow threshold. Like the green one, its value is read later through
            // the cached YellowThreshold property.
            _AdHocCommand.Execute("YELLOWTHRESHOLD");

            //Now we need to specify whether this device supports the repeated
            //capture command.  Chum and FC have to return values here.

            switch (_deviceType)
            {
                // Only the listed device types are preset to true. Every other type leaves
                // _supportsRepeatedCapture null, so SupportsRepeatedCapture asks the device on
                // first read.
                case SCFDeviceType.FiberChek:
                case SCFDeviceType.Sidewinder:
                case SCFDeviceType.FVAm_1000:
                case SCFDeviceType.FVAi_2400:
                case SCFDeviceType.FVAi_2400_L:
                case SCFDeviceType.FVAi_2200:
                case SCFDeviceType.FVAi_2080:
                case SCFDeviceType.FVDi_2400:
                case SCFDeviceType.FVDi_2400_L:
                case SCFDeviceType.FVDi_2200:
                case SCFDeviceType.FVDi_2080:
                case SCFDeviceType.FVAi_2030:
                    _supportsRepeatedCapture = true;
                    break;
            }

        }

        /// <summary>
        /// Passes the tuple to ProgressEventArgs as (Item1, Item2), in that order.
        /// </summary>
        private void inspectionXmlProgressEvent_MessageReceived(Tuple<int, int> tuple)
        {
            if (this.InspectionXmlProgress != null)
            {
                this.InspectionXmlProgress(this, new ProgressEventArgs(tuple.Item1, tuple.Item2));
            }
        }

        /// <summary>
        /// Same forwarding as the inspection XML progress handler, for feature map transfers.
        /// </summary>
        private void featureMapProgressEvent_MessageReceived(Tuple<int, int> tuple)
        {
            if (this.FeatureMapProgress != null)
            {
                this.FeatureMapProgress(this, new ProgressEventArgs(tuple.Item1, tuple.Item2));
            }
        }

        /// <summary>
        /// Same forwarding, for still image transfers.
        /// </summary>
        private void stillImageProgressEvent_MessageReceived(Tuple<int, int> tuple)
        {
            if (this.StillImageProgress != null)
            {
                this.StillImageProgress(this, new ProgressEventArgs(tuple.Item1, tuple.Item2));
            }
        }

        /// <summary>
        /// Virtual so derived hosts can extend it. The error code is stored before TestFinished is
        /// raised, so TestErrorCode already reflects this package inside any TestFinished handler.
        /// </summary>
        protected virtual void testFinishedDeviceEvent_MessageReceived(ImportedImagePackage package)
        {
            _testErrorCode = package.TestErrorCode;
            if (this.TestFinished != null)
            {
                this.TestFinished(this, package);
            }
        }

        /// <summary>
        /// Wraps the still image in VideoImageEventArgs; the image itself is passed on unchanged.
        /// </summary>
        private void _StillImageReceivedEvent_MessageReceived(VideoImage obj)
        {
            if (NewStillImage != null)
            {
                NewStillImage(this, new VideoImageEventArgs(obj));
            }
        }

        /// <summary>
        /// The byte payload of the button message is ignored; subscribers only learn that the
        /// button was pressed.
        /// </summary>
        private void _MagButtonPressedEvent_MessageReceived(byte obj)
        {
            if (MagnificationButtonPressed != null)
            {
                MagnificationButtonPressed();
            }
        }

        /// <summary>
        /// As with the magnification button, the byte payload is dropped and only the press is
        /// signalled.
        /// </summary>
        private void _CaptureButtonPressedEvent_MessageReceived(byte obj)
        {
            if (CaptureButtonPressed != null)
            {
                CaptureButtonPressed();
            }
        }

        /// <summary>
        /// Subscribers are notified first. The pan refresh happens only when the new value is
        /// ZoomLevel.High, so switching to low zoom does not query the device. Each pan GetValue
        /// can wait up to WaitTimeOut.Default inside this callback, and the read values are
        /// discarded because only the refreshed cache matters.
        /// </summary>
        private void _Magnification_PropertyChanged(object sender, PropertyChangedEventArgs<ZoomLevel> args)
        {
            //Notify mag changed. View's responsibility to get the value out first
            if (MagnificationChanged != null)
            {
                MagnificationChanged();
            }

            //THIS IS HORRIBLE BUT WORKS AROUND A CORDOVA ISSUE REGARDING CHANGING
            //MAG WHILE IN THE FC WINDOW. FORCE THE FCWINDOW TO ALWAYS
            //RE-LOOK AT PAN X AND PAN Y TO MAKE SURE IT IS LINED UP
            if (args.NewValue == ZoomLevel.High)
            {
               int temp;
               _PanX.GetValue(WaitTimeOut.Default, out temp);
               _PanY.GetValue(WaitTimeOut.Default, out temp);
            }
        }

        /// <summary>
        /// Raises MagnificationChanged for a ZoomLevel message and ignores the level. Subscribers
        /// read Magnification themselves.
        /// </summary>
        private void _MagnificationChangedEvent_MessageReceived(ZoomLevel obj)
        {   
            //Notify mag changed. View's responsibility to get the value out first
            if (MagnificationChanged != null)
            {
                MagnificationChanged();
            }
        }

        /// <summary>
        /// The raw XML string goes unparsed into InspectionReportEventArgs.
        /// </summary>
        private void inspectionResultEvent_MessageReceived(string xml)
        {
            if (InspectionResultReceived != null)
            {
                InspectionResultReceived(this, new InspectionReportEventArgs(xml));
            }
        }

        private void featureMapEvent_MessageReceived(VideoImage featureMap)
        {
            if (FeatureMapReceived != null)
            {
                FeatureMapReceived(this, new VideoImageEventArgs(featureMap));
            }
        }

        /// <summary>
        /// Raised for every change of the video property, whichever way it changed. Subscribers
        /// read VideoState for the new value.
        /// </summary>
        private void Video_PropertyChanged(object sender, PropertyChangedEventArgs<bool> args)
        {
            if (LiveVideoModeChanged != null)
            {
                LiveVideoModeChanged();
            }
        }

        /// <summary>
        /// Gets the port that the device is connected to.
        /// </summary>
        public string ComPort
        {
            // Returns an empty string rather than null when the interface has no connection path.
            // Otherwise it returns the path's ToString().
            get
            {
                if (_deviceInterface.ConnectionPathID == null)
                {
                    return string.Empty;
                }
                return _deviceInterface.ConnectionPathID.ToString();
            }
        }

        /// <summary>
        /// Live frames are wrapped the same way as still images and raised through NewVideoFrame.
        /// </summary>
        private void _VideoFrameReceivedEvent_MessageReceived(VideoImage obj)
        {
            if (NewVideoFrame != null)
            {
                NewVideoFrame(this, new VideoImageEventArgs(obj));
            }
        }

        /// <summary>
        /// Waits up to 300000 for the normalization result. The shutter caches are cleared whether
        /// or not the call succeeded, so later shutter reads always go back to the device.
        /// </summary>
        public bool NormalizeLED(out LEDNormalizeResult result)
        {
            bool ret = _LEDNormalize.ExecuteAndWait((WaitTimeOut)300000, out result);

            //We must clear the cached exposure values here since we know they will be updated after LED normalizing
            _Exp0Shutter.ClearCachedValue();
            _Exp1000Shutter.ClearCachedValue();

            return ret;
        }

        /// <summary>
        /// Returns the success of the device call. memValue holds the byte read from the given
        /// location only when that succeeds.
        /// </summary>
        public bool GetMemory(int location, out byte memValue)
        {
            return _Memory.ExecuteAndWait(DEFAULT_TIMEOUT, out memValue, location);
        }

        /// <summary>
        /// Queries with DEFAULT_UNLOCK_TIMEOUT only while nothing is cached. Unlike most getters
        /// here, there is no fallback: after a timeout it still returns the property's current
        /// Value.
        /// </summary>
        public int Exp0Shutter
        {
            get
            {
                if (!_Exp0Shutter.ValueInitialized)
                {
                    int temp;
                    if (!_Exp0Shutter.GetValue(DEFAULT_UNLOCK_TIMEOUT, out temp))
                        Logger.Warn("Get Exp0Shutter timed out");
                }
               
                return _Exp0Shutter.Value;
            }
        }

        /// <summary>
        /// Same pattern as Exp0Shutter, including the missing fallback after a timeout.
        /// </summary>
        public int Exp1000Shutter
        {
            get
            {
                if (!_Exp1000Shutter.ValueInitialized)
                {
                    int temp;
                    if (!_Exp1000Shutter.GetValue(DEFAULT_UNLOCK_TIMEOUT, out temp))
                        Logger.Warn("Get Exp1000Shutter timed out");
                }

                return _Exp1000Shutter.Value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the video on the device is on.
        /// When video is turned off, the device does not send any video frames.
        /// </summary>
        public bool VideoState
        {
            // ValueInitialized is checked twice. The first check decides whether to query; the
            // second catches a failed query and returns false instead of an uninitialized value.
            get
            {
                if (!_Video.ValueInitialized)
                {
                    //We will always get a value from the response of ReadBoard
                    bool temp;
                    if (!_Video.GetValue(DEFAULT_TIMEOUT, out temp))
                        Logger.Warn("Get VideoState timed out");
                }

                if (!_Video.ValueInitialized)
                {
                    return false;
                }

                return _Video.Value;
            }

            // For the SCP and FVA families, setting false only sends the "MsgFilter V UW Off"
            // command and returns without touching _Video. The getter then keeps reporting the
            // last cached state. Setting true, and any value for other families, goes through the
            // property.
            set
            {
                if (_deviceFamily == DeviceFamily.SCP || _deviceFamily == DeviceFamily.FVA)
                {
                    //For scope devices turning video off only turns off all UDP traffic so that we
                    //don't get message filter related messages.
                    if (value == false)
                    {
                        SendCommand("MsgFilter V UW Off");
                        return;
                    }
                }
                _Video.SetValue(DEFAULT_TIMEOUT, value);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the device supports the <see
        /// cref="Capture"/> command.
        /// </summary>
        public bool SupportsRepeatedCapture
        {
            // Queried at most once per instance. Whatever GetValue leaves in temp is cached even
            // if the query failed, and the device is never asked again.
            get
            {
                if (!_supportsRepeatedCapture.HasValue)
                {
                    bool temp;
                    _SupportsRepeatedCapture.GetValue(DEFAULT_TIMEOUT, out temp);
                    _supportsRepeatedCapture = temp; 
                }

                return _supportsRepeatedCapture.Value;
            }
        }

        /// <summary>
        /// Gets or sets the x value of the vector that the device uses to
        /// center the field on the point. (If 0,0 the that indicates the
        /// vector is pointing straight down from the center. The vector is
        /// always normalized and never exceeds magnitude 1.)
        /// </summary>
        public int PanX
        {
            // Int32.MinValue is the sentinel when the device did not answer. Callers must test for
            // it before using the value as a pan coordinate.
            get
            {
                if (!_PanX.ValueInitialized)
                {
                    int temp;
                    if (!_PanX.GetValue(WaitTimeOut.Default, out temp))
                        Logger.Warn("Get PanX timed out");
                }
                
                if (!_PanX.ValueInitialized)
                {
                    return Int32.MinValue;
                }

                return _PanX.Value;
            }

            // Writes use WaitTimeOut.Never, while reads use WaitTimeOut.Default.
            set
            {
                _PanX.SetValue(WaitTimeOut.Never, value);
            }
        }

        /// <summary>
        /// Gets or sets the y value of the vector that the device uses to
        /// center the field on the point. (If 0,0 the that indicates the
        /// vector is pointing straight down from the center. The vector is
        /// always normalized and never exceeds magnitude 1.)
        /// </summary>
        public int PanY
        {
            // Same sentinel rule as PanX: Int32.MinValue means no value could be read.
            get
            {
                if (!_PanY.ValueInitialized)
                {
                    int temp;
                    if (!_PanY.GetValue(WaitTimeOut.Default, out temp))
                        Logger.Warn("Get PanY timed out");
                }
                
                if (!_PanY.ValueInitialized)
                {
                    return Int32.MinValue;
                }

                return _PanY.Value;
            }

            set
            {
                _PanY.SetValue(WaitTimeOut.Never, value);
            }
        }

        /// <summary>
        /// Re-reads both pan values even when they are cached, refreshing them on demand. The read
        /// values are discarded.
        /// </summary>
        public void UpdatePanXY()
        {
            int temp;
            _PanX.GetValue(WaitTimeOut.Default, out temp);
            _PanY.GetValue(WaitTimeOut.Default, out temp);
        }

        /// <summary>
        /// Gets or sets the micron-per-pixel value.
        /// </summary>
        public double UMPerPixel
        {
            // Double.MinValue is returned when no value could be read. The other double getters in
            // this class use the same sentinel.
            get
            {
                if (!_UMPerPixel.ValueInitialized)
                {
                    double temp;
                    if (!_UMPerPixel.GetValue(WaitTimeOut.Default, out temp))
                        Logger.Warn("Get UMPerPixel timed out");
                }
                
                if (!_UMPerPixel.ValueInitialized)
                {
                    return Double.MinValue;
                }

                return _UMPerPixel.Value;
            }

            set
            {
                _UMPerPixel.SetValue(WaitTimeOut.Default, value);
            }
        }

        /// <summary>
        /// Gets or sets the capture mode for the device.
        /// </summary>
        public CaptureButtonMode CaptureButtonMode
        {
            // Falls back to CaptureButtonMode.CAPTURE when the device gives no value.
            get
            {
                if (!_CaptureButtonMode.ValueInitialized)
                {
                    CaptureButtonMode temp;
                    if (!_CaptureButtonMode.GetValue(WaitTimeOut.Default, out temp))
                        Logger.Warn("Get CaptureButtonMode timed out");
                }
                
                if (_CaptureButtonMode.ValueInitialized == false)
                {
                    return CaptureButtonMode.CAPTURE;
                }

                return _CaptureButtonMode.Value;
            }

            set
            {
                _CaptureButtonMode.SetValue(WaitTimeOut.Default, value);
            }
        }

        /// <summary>
        /// Gets the capture mode for the device.
        /// </summary>
        public bool GetCaptureButtonMode(WaitTimeOut timeout, out CaptureButtonMode value)
        {
            // A cached value returns true with no device traffic. Otherwise the caller's own
            // timeout is used instead of the fixed one in the CaptureButtonMode property.
            if(_CaptureButtonMode.ValueInitialized)
            {
                value = _CaptureButtonMode.Value;
                return true;
            }

            return _CaptureButtonMode.GetValue(timeout, out value);
        }

        /// <summary>
        /// Gets the mode for the USB connection to a computer.
        /// </summary>
        public USBConnectMode? USBConnectMode
        {
            // SCFDeviceType.Chum always reports FULL without a query. For other types, null means
            // the mode could not be read, so callers can tell unknown from a real mode.
            get
            {
                if (this._deviceType == SCFDeviceType.Chum)
                {
                    return EVTARA.FIT.SmartClassFiber.USBConnectMode.FULL;
                }

                if (!_USBConnectMode.ValueInitialized)
                {
                    USBConnectMode temp;
                    if (!_USBConnectMode.GetValue(DEFAULT_UNLOCK_TIMEOUT, out temp))
                    {
                        Logger.Warn("Get USBConnectMode timed out");
                        return null;
                    }
                }

                if (!_USBConnectMode.ValueInitialized)
                {
                    return null;
                }

                return _USBConnectMode.Value;
            }
        }

        /// <summary>
        /// Silently ignored for SCFDeviceType.Chum, matching the getter, which reports a fixed mode
        /// for that type.
        /// </summary>
        public void SetUSBConnectMode(USBConnectMode mode)
        {
            if (this._deviceType != SCFDeviceType.Chum)
            {
                _USBConnectMode.SetValue(WaitTimeOut.Default, mode);
            }
        }

        /// <summary>
        /// Gets or sets whether to use both live and and high-power still
        /// images during image capture.
        /// </summary>
        public StillImageCaptureType StillImageCapture
        {
            // Falls back to StillImageCaptureType.BOTH when the device does not answer.
            get
            {
                if (!_StillImageCapture.ValueInitialized)
                {
                    StillImageCaptureType temp;
                    if (!_StillImageCapture.GetValue(WaitTimeOut.Default, out temp))
                        Logger.Warn("Get StillImageCapture timed out");
                }
                
                if (!_StillImageCapture.ValueInitialized)
                {
                    return StillImageCaptureType.BOTH;
                }

                return _StillImageCapture.Value;
            }

            set
            {
                _StillImageCapture.SetValue(WaitTimeOut.Default, value);
            }
        }

        /// <summary>
        /// Gets or sets the contrast level to use when rendering live video.
        /// </summary>
        public ImageContrast EnhanceUSBContrast
        {
            // Falls back to ImageContrast.OFF when the device does not answer.
            get
            {
                if (!_EnhanceUSBContrast.ValueInitialized)
                {
                    ImageContrast temp;
                    if (!_EnhanceUSBContrast.GetValue(WaitTimeOut.Default, out temp))
                        Logger.Warn("Get EnhanceUSBContrast timed out");
                }
                
                if (!_EnhanceUSBContrast.ValueInitialized)
                {
                    return ImageContrast.OFF;
                }

                return _EnhanceUSBContrast.Value;
            }

            set
            {
                _EnhanceUSBContrast.SetValue(WaitTimeOut.Default, value);
            }
        }

        /// <summary>
        /// Gets or sets the type of fiber for the NTSC image capture.
        /// </summary>
        public string NTSCFiberKind
        {
            // An empty string means the fiber kind could not be read.
            get
            {
                if (!_NTSCFiberKind.ValueInitialized)
                {
                    string temp;
                    if (!_NTSCFiberKind.GetValue(WaitTimeOut.Default, out temp))
                        Logger.Warn("Get NTSCFiberKind timed out");
                }
                
                if (!_NTSCFiberKind.ValueInitialized)
                {
                    return String.Empty;
                }

                return _NTSCFiberKind.Value;
            }

            set
            {
                _NTSCFiberKind.SetValue(WaitTimeOut.Default, value);
            }
        }

        /// <summary>
        /// Gets the micron per pixel value set on the device.
        /// </summary>
        public double NTSCMicronsPerPixel
        {
            // Double.MinValue means the value could not be read.
            get
            {
                if (!_NTSCMicronsPerPixel.ValueInitialized)
                {
                    double temp;
                    if (!_NTSCMicronsPerPixel.GetValue(WaitTimeOut.Default, out temp))
                        Logger.Warn("Get NTSCMicronsPerPixel timed out");
                }
                
                if (!_NTSCMicronsPerPixel.ValueInitialized)
                {
                    return Double.MinValue;
                }

                return _NTSCMicronsPerPixel.Value;
            }

            set
            {
                _NTSCMicronsPerPixel.SetValue(WaitTimeOut.Default, value);
            }
        }

        /// <summary>
        /// Gets or sets the cladding diameter of the fiber for the NTSC image
        /// capture.
        /// </summary>
        public double NTSCCladdingDiameter
        {
            // Double.MinValue is the unread sentinel, as for the other NTSC values.
            get
            {
                if (!_NTSCCladdingDiameter.ValueInitialized)
                {
                    double temp;
                    if (!_NTSCCladdingDiameter.GetValue(WaitTimeOut.Default, out temp))
                        Logger.Warn("Get NTSCCladdingDiameter timed out");
                }
                
                if (!_NTSCCladdingDiameter.ValueInitialized)
                {
                    return Double.MinValue;
                }

                return _NTSCCladdingDiameter.Value;
            }

            set
            {
                _NTSCCladdingDiameter.SetValue(WaitTimeOut.Default, value);
            }
        }

        /// <summary>
        /// Gets whether the Bufeo image format is whether or not an analog bufeo or digital 
        /// </summary>
        public bool IsNoAnalogBufeo
        {
            // On a successful query it returns the freshly read value directly. On a failed query
            // it falls through to the property's Value as it stands, with no fixed default and no
            // timeout log.
            get
            {
                if (!_isNoAnalogBufeo.ValueInitialized)
                {
                    bool temp;
                    if (_isNoAnalogBufeo.GetValue(WaitTimeOut.Default, out temp))
                    {
                        return temp;
                    }
                }

                return _isNoAnalogBufeo.Value;
            }
        }

        /// <summary>
        /// Gets or sets whether or not the fiber tracking feature is turned
        /// off, or enabled in center (Fiber Tracking) or centerline
        /// (Fiber Finder) modes.
        /// </summary>
        public FiberTracking FiberTracking
        {
            // Falls back to FiberTracking.OFF when the device does not answer.
            get
            {
                if (!_FiberTracking.ValueInitialized)
                {
                    FiberTracking temp;
                    if (!_FiberTracking.GetValue(WaitTimeOut.Default, out temp))
                        Logger.Warn("Get FiberTracking timed out");
                }
                
                if (!_FiberTracking.ValueInitialized)
                {
                    return FiberTracking.OFF;
                }

                return _FiberTracking.Value;
            }

            set
            {
                _FiberTracking.SetValue(WaitTimeOut.Default, value);
            }
        }

        /// <summary>
        /// Gets or sets whether or not to automatically capture an image.
        /// </summary>
        public bool CenterTracking
        {
            // Returns false when the device gives no value.
            get
            {
                if (!_CenterTracking.ValueInitialized)
                {
                    bool temp;
                    if (!_CenterTracking.GetValue(WaitTimeOut.Default, out temp))
                        Logger.Warn("Get CenterTracking timed out");
                }
                
                if (!_CenterTracking.ValueInitialized)
                {
                    return false;
                }

                return _CenterTracking.Value;
            }

            set
            {
                _CenterTracking.SetValue(WaitTimeOut.Default, value);
            }
        }

        /// <summary>
        /// Gets or sets whether the device should capture a full-size video
        /// feed.
        /// </summary>
        public LiveVideoParameters FrameSize
        {
            // Falls back to LiveVideoParameters.LARGE when the device does not answer.
            get
            {
                if (!_LiveFrameSize.ValueInitialized)
                {
                    LiveVideoParameters temp;
                    if (!_LiveFrameSize.GetValue(WaitTimeOut.Default, out temp))
                        Logger.Warn("Get LiveFrameSize timed out");
                }
                
                if (!_LiveFrameSize.ValueInitialized)
                {
                    return LiveVideoParameters.LARGE;
                }

                return _LiveFrameSize.Value;
            }

            set
            {
                _LiveFrameSize.SetValue(WaitTimeOut.Default, value);
            }
        }

        /// <summary>
        /// Gets or sets whether the device should continue autofocusing to
        /// achieve crisp images and to allow fiber tracking to operate.
        /// </summary>
        public bool SendFocus
        {
            // Returns false when the device gives no value.
            get
            {
                if (!_SendFocus.ValueInitialized)
                {
                    bool temp;
                    if (!_SendFocus.GetValue(WaitTimeOut.Default, out temp))
                        Logger.Warn("Get SendFocus timed out");
                }
                
                if (!_SendFocus.ValueInitialized)
                {
                    return false;
                }

                return _SendFocus.Value;
            }

            set
            {
                _SendFocus.SetValue(WaitTimeOut.Default, value);
            }
        }

        /// <summary>
        /// Gets or sets whether the device should send a new fiber center
        /// coordinate with every image captured.
        /// </summary>
        public bool FindCenterOnCapture
        {
            // Returns false when the device gives no value.
            get
            {
                if (!_FindCenterOnCapture.ValueInitialized)
                {
                    bool temp;
                    if (!_FindCenterOnCapture.GetValue(WaitTimeOut.Default, out temp))
                        Logger.Warn("Get FindCenterOnCapture timed out");
                }
                
                if (!_FindCenterOnCapture.ValueInitialized)
                {
                    return false;
                }

                return _FindCenterOnCapture.Value;
            }

            set
            {
                _FindCenterOnCapture.SetValue(WaitTimeOut.Default, value);
            }
        }

        /// <summary>
        /// Gets or sets whether to force the device to only use Full-Speed mode
        /// when a USB connection is being registered.
        /// </summary>
        public bool ForceUSBFS
        {
            // Returns false when the device gives no value.
            get
            {
                if (!_ForceUSBFS.ValueInitialized)
                {
                    bool temp;
                    if (!_ForceUSBFS.GetValue(WaitTimeOut.Default, out temp))
                        Logger.Warn("Get ForceUSBFS timed out");
                }

                if (!_ForceUSBFS.ValueInitialized)
                {
                    return false;
                }

                return _ForceUSBFS.Value;
            }

            set
            {
                _ForceUSBFS.SetValue(WaitTimeOut.Default, value);
            }
        }

        /// <summary>
        /// Gets or sets the current objective magnification level.
        /// </summary>
        public ZoomLevel Magnification
        {
            // Falls back to ZoomLevel.Low, the same level the constructor sets with "MAG LOW".
            get
            {
                if (!_Magnification.ValueInitialized)
                {
                    ZoomLevel temp;
                    if (!_Magnification.GetValue(WaitTimeOut.Default, out temp))
                        Logger.Warn("Get Magnification timed out");
                }
                
                if (!_Magnification.ValueInitialized)
                {
                    return ZoomLevel.Low;
                }

                return _Magnification.Value;
            }

            set
            {
                _Magnification.SetValue(WaitTimeOut.Default, value);
            }
        }

        /// <summary>
        /// Gets the exposure value used by the device for live video.
        /// </summary>
        public double Exposure
        {
            // Double.MinValue means the exposure could not be read.
            get
            {
                if (!_Exposure.ValueInitialized)
                {
                    double temp = 0.0;
                    if (!_Exposure.GetValue(WaitTimeOut.Default, out temp))
                        Logger.Warn("Get Exposure timed out");
                }
                
                if (!_Exposure.ValueInitialized)
                {
                    return Double.MinValue;
                }

                return _Exposure.Value;
            }

            // Clears _lastSentCalIndex before the write, so a later SelectCalibration resends even
            // the slot already selected. The write uses DEFAULT_UNLOCK_TIMEOUT, not the default
            // wait.
            set
            {
                _lastSentCalIndex = -1;
                _Exposure.SetValue(DEFAULT_UNLOCK_TIMEOUT, value);
            }
        }

        /// <summary>
        /// Gets/sets the exposure value used by the device for high powered video.
        /// </summary>
        public virtual double HighExposure
        {
            // Virtual so derived hosts can replace it. Its setter resets _lastSentCalIndex just
            // like Exposure.
            get
            {
                if (!_HighExposure.ValueInitialized)
                {
                    double temp = 0.0;
                    if (!_HighExposure.GetValue(WaitTimeOut.Default, out temp))
                        Logger.Warn("Get HighExposure timed out");
                }
                
                if (!_HighExposure.ValueInitialized)
                {
                    return Double.MinValue;
                }

                return _HighExposure.Value;
            }

            set
            {
                _lastSentCalIndex = -1;
                _HighExposure.SetValue(DEFAULT_UNLOCK_TIMEOUT, value);
            }
        }

        /// <summary>
        /// Gets/sets the exposure value used by the device for high powered still images.
        /// </summary>
        public virtual double HighExposureStill
        {
            // Same read pattern and calibration reset as HighExposure.
            get
            {
                if (!_HighExposureStill.ValueInitialized)
                {
                    double temp = 0.0;
                    if (!_HighExposureStill.GetValue(WaitTimeOut.Default, out temp))
                        Logger.Warn("Get HighExposureStill timed out");
                }
                
                if (!_HighExposureStill.ValueInitialized)
                {
                    return Double.MinValue;
                }

                return _HighExposureStill.Value;
            }

            set
            {
                _lastSentCalIndex = -1;
                _HighExposureStill.SetValue(DEFAULT_UNLOCK_TIMEOUT, value);
            }
        }
          
        /// <summary>
        /// Gets/sets the exposure value used by the device for low powered still images.
        /// </summary>
        public virtual double LowExposureStill
        {
            // Same read pattern and calibration reset as the other exposure properties.
            get
            {
                if (!_LowExposureStill.ValueInitialized)
                {
                    double temp = 0.0;
                    if (!_LowExposureStill.GetValue(WaitTimeOut.Default, out temp))
                        Logger.Warn("Get LowExposureStill timed out");
                }
                
                if (!_LowExposureStill.ValueInitialized)
                {
                    return Double.MinValue;
                }

                return _LowExposureStill.Value;
            }

            set
            {
                _lastSentCalIndex = -1;
                _LowExposureStill.SetValue(DEFAULT_UNLOCK_TIMEOUT, value);
            }
        }

        /// <summary>
        /// Gets or sets the diameter of the cladding for fiber analysis.
        /// </summary>
        public double CladdingDiameter
        {
            // Double.MinValue is the unread sentinel for the cladding diameter.
            get
            {
                if (!_CladdingDiameter.ValueInitialized)
                {
                    double temp;
                    if (!_CladdingDiameter.GetValue(WaitTimeOut.Default, out temp))
                        Logger.Warn("Get CladdingDiameter timed out");
                }
                
                if (!_CladdingDiameter.ValueInitialized)
                {
                    return Double.MinValue;
                }

                return _CladdingDiameter.Value;
            }

            set
            {
                _CladdingDiameter.SetValue(WaitTimeOut.Default, value);
            }
        }

        /// <summary>
        /// Gets or sets the diameter of the core for fiber analysis.
        /// </summary>
        public double CoreDiameter
        {
            // Double.MinValue is the unread sentinel for the core diameter.
            get
            {
                if (!_CoreDiameter.ValueInitialized)
                {
                    double temp;
                    if (!_CoreDiameter.GetValue(WaitTimeOut.Default, out temp))
                        Logger.Warn("Get CoreDiameter timed out");
                }
                
                if (!_CoreDiameter.ValueInitialized)
                {
                    return Double.MinValue;
                }

                return _CoreDiameter.Value;
            }

            set
            {
                _CoreDiameter.SetValue(WaitTimeOut.Default, value);
            }
        }

        /// <summary>
        /// Gets or sets the type of fiber to analyze.
        /// </summary>
        public string FiberKind
        {
            // An empty string means the fiber kind could not be read.
            get
            {
                if (!_FiberKind.ValueInitialized)
                {
                    string temp;
                    if (!_FiberKind.GetValue(WaitTimeOut.Default, out temp))
                        Logger.Warn("Get FiberKind timed out");
                }
                
                if (!_FiberKind.ValueInitialized)
                {
                    return String.Empty;
                }

                return _FiberKind.Value;
            }

            set
            {
                _FiberKind.SetValue(WaitTimeOut.Default, value);
            }
        }

        /// <summary>
        /// Gets or sets the the center point of the fiber.
        /// </summary>
        public FiberCenter FiberCenter
        {
            // When no center can be read, it returns a new FiberCenter(-1, -1) on each call rather
            // than a shared instance, and nothing is cached.
            get
            {
                if (!_FiberCenter.ValueInitialized)
                {
                    FiberCenter temp = null;
                    if (!_FiberCenter.GetValue(WaitTimeOut.Default, out temp))
                        Logger.Warn("Get FiberCenter timed out");
                }
                
                if (!_FiberCenter.ValueInitialized)
                {
                    return new FiberCenter(-1, -1);
                }

                return _FiberCenter.Value;
            }
            set
            {
                _FiberCenter.SetValue(WaitTimeOut.Default, value);
            }
        }

        public bool IsUSBConnectModeSupported
        {
            get
            {
                switch (_deviceType)
                {
                    case SCFDeviceType.Dolphin:
                        return (this._FirmwareVersion.Value >= new System.Version(1, 6, 1128, 2147));
                    case SCFDeviceType.Bufeo:
                        return (this._FirmwareVersion.Value >= new System.Version(1, 6, 175, 2147));
                    case SCFDeviceType.Chum:
                        //Version of firmware is not reported
                        return true;
                    case SCFDeviceType.FiberChek:
                    case SCFDeviceType.Sidewinder:
                    case SCFDeviceType.FVAm_1000:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Indicates whether the camera module is enabled.
        /// </summary>
        public bool IsUSBVideoEnabled
        {
            // Older firmware than the listed versions always reports true. Newer firmware jumps
            // with goto to the Chum case, which reads _USBVideoEnabled from the cache or the
            // device. The default label covers every unlisted type.
            get
            {
                switch (_deviceType)
                {
                    case SCFDeviceType.Dolphin:
                        if (_FirmwareVersion.Value < new System.Version(1, 3, 0, 1077))
                        {
                            return true;
                        }
                        //Chum is handled by PC, always respond with true here.
                        goto case SCFDeviceType.Chum;
                    case SCFDeviceType.Bufeo:
                        if (_FirmwareVersion.Value < new System.Version(1, 3, 134, 1076))
                        {
                            return true;
                        }
                        //Chum is handled by PC, always respond with true here.
                        goto case SCFDeviceType.Chum;
                    case SCFDeviceType.Boto:
                    case SCFDeviceType.HD4i:
                    case SCFDeviceType.OLP_82:
                    case SCFDeviceType.OLP_82P:
                    default:
                        return true;
                    case SCFDeviceType.Chum:
                        // On a cache miss it returns whatever GetValue put in temp, even when the
                        // query failed.
                        if (!_USBVideoEnabled.ValueInitialized)
                        {
                            bool temp;
                            _USBVideoEnabled.GetValue(WaitTimeOut.Default, out temp);

                            return temp;
                        }
                        else
                        {
                            return _USBVideoEnabled.Value;
                        }
                }
            }
        }

        /// <summary>
        /// Indicates whether the camera module is enabled.
        /// </summary>
        public bool GetUSBVideoEnabled(out bool status)
        {
            // Same branching as IsUSBVideoEnabled, but the Chum path always queries, even with a
            // cached value. The return value tells whether status came from the device.
            switch (_deviceType)
            {
                case SCFDeviceType.Dolphin:
                    if (_FirmwareVersion.Value < new System.Version(1, 3, 0, 1077))
                    {
                        status = true;
                        return true;
                    }
                    //Chum is handled by PC, always respond with true here.
                    goto case SCFDeviceType.Chum;
                case SCFDeviceType.Bufeo:
                    if (_FirmwareVersion.Value < new System.Version(1, 3, 134, 1076))
                    {
                        status = true;
                        return true;
                    }
                    //Chum is handled by PC, always respond with true here.
                    goto case SCFDeviceType.Chum;
                case SCFDeviceType.Boto:
                case SCFDeviceType.HD4i:
                case SCFDeviceType.OLP_82:
                case SCFDeviceType.OLP_82P:
                default:
                    status = true;
                    return true;
                case SCFDeviceType.Chum:
                    return _USBVideoEnabled.GetValue(WaitTimeOut.Default, out status);
            }
        }

        /// <summary>
        /// Sends the passcode to enable USB video.
        /// </summary>
        /// <param name="code">The passcode to enable USB Video.</param>
        public void EnableUSBVideo(string code)
        {
            // Older firmware and the no-op types send nothing. Because there is no default label,
            // device types not named here also send nothing. Only the Chum path, reached directly
            // or by goto, executes the command.
            switch (_deviceType)
            {
                case SCFDeviceType.Dolphin:
                    if (_FirmwareVersion.Value < new System.Version(1, 3, 0, 1077))
                    {
                        return;
                    }
                    //Chum is handled by PC, always respond with true here.
                    goto case SCFDeviceType.Chum;
                case SCFDeviceType.Bufeo:
                    if (_FirmwareVersion.Value < new System.Version(1, 3, 134, 1076))
                    {
                        return;
                    }
                    //Chum is handled by PC, always respond with true here.
                    goto case SCFDeviceType.Chum;
                case SCFDeviceType.Boto:
                case SCFDeviceType.HD4i:
                case SCFDeviceType.HD4iP:
                case SCFDeviceType.OLP_82:
                case SCFDeviceType.OLP_82P:
                    //Devices above are a no-op
                    break;
                case SCFDeviceType.Chum:
                    _EnableUSBVideo.Execute(code);
                    break;
            }
        }

        /// <summary>
        /// Indicates whether Pass/Fail feature is enabled.
        /// </summary>
        /// <returns>True if 'PassFailEnabled' is set to 'On', otherwise False.</returns>
        public bool IsPassFailEnabled
        {
            // updateHighAngleHighLossValue is set true only for the three types that jump in just
            // above. It is the answer when the device query fails: for example, a FiberChek whose
            // query times out reports true, while a Chum reports false.
            get
            {
                bool updateHighAngleHighLossValue = false;

                switch (_deviceType)
                {
                    // These firmware updates were the ones that added the
                    // Pass/Fail passcode.
                    case SCFDeviceType.Dolphin:
                        if (_FirmwareVersion.Value < new System.Version(1, 3, 0, 1077))
                        {
                            return true;
                        }
                        goto case SCFDeviceType.Chum;
                    case SCFDeviceType.Bufeo:
                        if (_FirmwareVersion.Value < new System.Version(1, 3, 134, 1076))
                        {
                            return true;
                        }
                        goto case SCFDeviceType.Chum;
                    case SCFDeviceType.FiberChek:
                    case SCFDeviceType.Sidewinder:
                    case SCFDeviceType.FVAm_1000:
                        updateHighAngleHighLossValue = true;
                        goto case SCFDeviceType.Chum;
                    default:
                        return true;
                    case SCFDeviceType.Chum:
                    case SCFDeviceType.FVAi_2400:
                    case SCFDeviceType.FVAi_2400_L:
                    case SCFDeviceType.FVAi_2200:
                    case SCFDeviceType.FVAi_2080:
                    case SCFDeviceType.FVDi_2400:
                    case SCFDeviceType.FVDi_2400_L:
                    case SCFDeviceType.FVDi_2200:
                    case SCFDeviceType.FVDi_2080:
                    case SCFDeviceType.FVAi_2030:
                        if (!_PassFailEnabled.ValueInitialized)
                        {
                            bool temp;
                            if (!_PassFailEnabled.GetValue(WaitTimeOut.Default, out temp))
                            {
                                return updateHighAngleHighLossValue;
                            }

                            return temp;
                        }
                        else
                        {
                            return _PassFailEnabled.Value;
                        }
                }
            }
        }

        /// <summary>
        /// Indicates whether Pass/Fail feature is enabled.
        /// </summary>
        /// <returns>True if 'PassFailEnabled' is set to 'On', otherwise False.</returns>
        public bool GetPassFailEnabled(out bool status)
        {
            // Old firmware and the default label report status true with no query. Every type
            // routed to the Chum case, including the three listed last, always queries the device,
            // even when a value is cached.
            switch (_deviceType)
            {
                // These firmware updates were the ones that added the
                // Pass/Fail passcode.
                case SCFDeviceType.Dolphin:
                    if (_FirmwareVersion.Value < new System.Version(1, 3, 0, 1077))
                    {
                        status = true;
                        return true;
                    }
                    goto case SCFDeviceType.Chum;
                case SCFDeviceType.Bufeo:
                    if (_FirmwareVersion.Value < new System.Version(1, 3, 134, 1076))
                    {
                        status = true;
                        return true;
                    }
                    goto case SCFDeviceType.Chum;
                default:
                    status = true;
                    return true;
                case SCFDeviceType.Chum:
                case SCFDeviceType.FVAi_2400:
                case SCFDeviceType.FVAi_2400_L:
                case SCFDeviceType.FVAi_2200:
                case SCFDeviceType.FVAi_2080:
                case SCFDeviceType.FVDi_2400:
                case SCFDeviceType.FVDi_2400_L:
                case SCFDeviceType.FVDi_2200:
                case SCFDeviceType.FVDi_2080:
                case SCFDeviceType.FVAi_2030:
                case SCFDeviceType.FiberChek:
                case SCFDeviceType.Sidewinder:
                case SCFDeviceType.FVAm_1000:
                    return _PassFailEnabled.GetValue(WaitTimeOut.Default, out status);
            }
        }

        /// <summary>
        /// Sends the passcode to enable the Pass/Fail feature.
        /// </summary>
        /// <param name="code">The passcode to enable Pass/Fail.</param>
        public void EnablePassFail(string code)
        {
            // Old firmware returns early and the listed no-op types break out. Because there is no
            // default label, any type not named in the switch sends nothing. Only the Chum group
            // executes _EnablePassFail.
            switch (_deviceType)
            {
                // These firmware updates were the ones that added the
                // Pass/Fail passcode.
                case SCFDeviceType.Dolphin:
                    if (_FirmwareVersion.Value < new System.Version(1, 3, 0, 1077))
                    {
                        return;
                    }
                    goto case SCFDeviceType.Chum;
                case SCFDeviceType.Bufeo:
                    if (_FirmwareVersion.Value < new System.Version(1, 3, 134, 1076))
                    {
                        return;
                    }
                    goto case SCFDeviceType.Chum;
                case SCFDeviceType.Boto:
                case SCFDeviceType.HD4i:
                case SCFDeviceType.HD4iP:
                case SCFDeviceType.OLP_82:
                case SCFDeviceType.OLP_82P:
                    break;
                case SCFDeviceType.Chum:
                case SCFDeviceType.FVAi_2400:
                case SCFDeviceType.FVAi_2400_L:
                case SCFDeviceType.FVAi_2200:
                case SCFDeviceType.FVAi_2080:
                case SCFDeviceType.FVDi_2400:
                case SCFDeviceType.FVDi_2400_L:
                case SCFDeviceType.FVDi_2200:
                case SCFDeviceType.FVDi_2080:
                case SCFDeviceType.FVAi_2030:
                    _EnablePassFail.Execute(code);
                    break;
            }
        }

        /// <summary>
        /// Unlike most getters, there is no timeout log and no sentinel: on a failed query it
        /// returns whatever GetValue left in temp.
        /// </summary>
        public bool InspectOutsideZones
        {
            get
            {
                if (!_InspectOutsideZones.ValueInitialized)
                {
                    bool temp;
                    _InspectOutsideZones.GetValue(WaitTimeOut.Default, out temp);
                    return temp; 
                }
                return _InspectOutsideZones.Value;
            }
            set
            {
                _InspectOutsideZones.SetValue(WaitTimeOut.Default, value);
            }
        }

        /// <summary>
        /// Indicates whether FCMobile is enabled.
        /// </summary>
        /// <returns>True if 'FCMobileEnabled' is set to 'On', otherwise False.</returns>
        public bool IsFCMobileEnabled
        {
            // Same pattern as InspectOutsideZones: a failed query returns temp unchanged and does
            // not fill the cache.
            get
            {
                if (!_FCMobileEnabled.ValueInitialized)
                {
                    bool temp;
                    _FCMobileEnabled.GetValue(WaitTimeOut.Default, out temp);
                    return temp;
                }
                else
                {
                    return _FCMobileEnabled.Value;
                }
            }
        }

        /// <summary>
        /// Indicates whether FCMobile is enabled.
        /// </summary>
        /// <returns>True if 'FCMobileEnabled' is set to 'On', otherwise False.</returns>
        public bool GetFCMobileEnabled(out bool status, int? timeout = null)
        {
            // Only a cached true is trusted. A cached false is re-queried, so an enable sent since
            // the last read can show up. For example, after EnableFCMobile, a later call asks the
            // device again.
            if(_FCMobileEnabled.ValueInitialized && _FCMobileEnabled.Value)
            {
                status = true;
                return true;
            }

            // A caller-supplied timeout integer is cast to WaitTimeOut; null uses
            // WaitTimeOut.Default.
            return _FCMobileEnabled.GetValue(timeout != null ? (WaitTimeOut)timeout.Value : WaitTimeOut.Default, out status);
        }

        /// <summary>
        /// Sends the passcode to enable FCMobile.
        /// </summary>
        /// <param name="code">The passcode to enable FCMobile.</param>
        public void EnableFCMobile(string code)
        {
            // No device-type or firmware check: the passcode is sent for every device.
            _EnableFCMobile.Execute(code);
        }

        /// <summary>
        /// Indicates whether the device has encountered a high speed scan failure.
        /// </summary>
        /// <param name="status">True if 'HighSpeedFailure' is set to 'Fail', otherwise False.</param>
        public bool GetHighSpeedFailure(out bool status)
        {
            // The return value tells whether the device answered; status holds the failure flag
            // only then.
            return _HSFailure.GetValue(WaitTimeOut.Default, out status);
        }

        /// <summary>
        /// The number of resets that have occured on the device.
        /// </summary>
        /// <param name="count">The number of resets that have occured on the device.</param>
        public bool GetResetCount(out int count)
        {
            // As with GetHighSpeedFailure, count is meaningful only when this returns true.
            return _ResetCount.GetValue(WaitTimeOut.Default, out count);
        }
        #region Local Function Calls

        /// <summary>
        /// Loads the calibration settings on the device.
        /// </summary>
        /// <param name="calibrations">The location to return the calibrations into.</param>
        /// <returns>True if was loaded successfully, False if not.</returns>
        public bool LoadCalibrations(out Dictionary<int, StoredCalibration> calibrations)
        {
            // The _Calibrations command must be sent before the echo wait, because the echo
            // collects the reply to it. The wait is LoadCalsTimeout plus GetTimeoutOffset: for
            // example, 10000 while idle and 10000 + 60000 = 70000 while IsRunningTest is true.
            Dictionary<int, StoredCalibration> calibList = null;
            _Calibrations.Execute();

            bool success = _EchoLoadCalibrationsComplete.ExecuteAndWait((WaitTimeOut)(LoadCalsTimeout + GetTimeoutOffset()),
                out calibList, "CALIBRATIONS_LOAD_COMPLETE");

            // Assigned before success is checked, so a failed load replaces earlier calibrations
            // with whatever the echo returned, possibly null.
            DeviceCalibrations = calibList;
            calibrations = calibList;

            if (calibList != null)
            {
                // One calibration with Gain ≥ 0 is enough to turn gain support on. This method
                // never sets it back to false, so it stays on for the life of the host.
                if (calibList.Values.Any(c => c.Gain >= 0))
                {
                    SupportsCalibrationGain = true;
                }
            }

            return success;
        }

        /// <summary>
        /// Sends, for example, "3 ACTIVE OFF" and waits up to 400 for the echo. status becomes true
        /// only if the echoed calibration really shows Active false. The local DeviceCalibrations
        /// entry is updated then, so that slot must be in the dictionary.
        /// </summary>
        public bool MarkCalibrationInactive(int calIndex, out bool status)
        {
            StoredCalibration tempCal = null;
            status = false;
            if (_UpdateCalibrationParameter.ExecuteAndWait(
                (WaitTimeOut)400, out tempCal, string.Format("{0} {1} {2}", calIndex, "ACTIVE", "OFF")))
            {
                if (tempCal.Active == false)
                {
                    DeviceCalibrations[calIndex].Active = false;
                    status = true;
                }
            }

            return status;
        }

        /// <summary>
        /// Gets a value indicating whether the device supports the extended
        /// calibration gain property.
        /// </summary>
        public bool SupportsCalibrationGain { get; protected set; }

        /// <summary>
        /// Selects the given calibration on the device.
        /// </summary>
        /// <param name="calIndex">The index of the calibration to load.</param>
        public virtual void SelectCalibration(int calIndex)
        {
            // Deduplicates against the last index sent. Exposure setters reset _lastSentCalIndex
            // to -1 to force the next select through.
            if (_lastSentCalIndex != calIndex)
            {
                _lastSentCalIndex = calIndex;
                _SelectCalibration.Execute(calIndex);
            }
        }

        /// <summary>
        /// Sends the updated parameters for calibration.
        /// </summary>
        /// <param name="calibration">The parameteres to update calibration with.</param>
        /// <returns>True if was calibrated successfully, False if not.</returns>
        private bool SendCalibrationParameter( StoredCalibration calibration, string commandString )
        {
            StoredCalibration tempCal = null;

            // Up to four attempts, each waiting SaveCalsTimeout. It returns true on the first echo
            // that arrives; the echoed calibration is not inspected.
            for (int i = 0; i < 4; i++)
            {
                if (_UpdateCalibrationParameter.ExecuteAndWait(
                    (WaitTimeOut)SaveCalsTimeout, out tempCal, commandString))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes the calibration one parameter at a time in a fixed order and stops at the first
        /// parameter that fails after its retries. Parameters written before the failure stay
        /// applied on the device. Every command is "slot NAME value" formatted with the invariant
        /// culture, so 0.25 is sent as "5 UMPERPIXEL 0.25" under every culture.
        /// </summary>
        public bool SendCalibration(StoredCalibration calibration, bool isNewCal)
        {
            if (!SendCalibrationParameter(calibration, String.Format(CultureInfo.InvariantCulture, "{0} {1} {2}",
                calibration.MemorySlot, "ACTIVE", BoolOnOff.ON)))
            {
                return false;
            }

            if (!SendCalibrationParameter(calibration, String.Format(CultureInfo.InvariantCulture, "{0} {1} {2}",
               calibration.MemorySlot, "UMPERPIXEL", calibration.UMPP)))
            {
                return false;
            }

            // The name is wrapped in double quotes so it reaches the device as one value: a name
            // abc in slot 5 becomes 5 NAME "abc".
            if (!SendCalibrationParameter(calibration, String.Format(CultureInfo.InvariantCulture, "{0} {1} {2}",
              calibration.MemorySlot, "NAME", string.Format("\"{0}\"",calibration.Name))))
            {
                return false;
            }

            if (!SendCalibrationParameter(calibration, String.Format(CultureInfo.InvariantCulture, "{0} {1} {2}",
               calibration.MemorySlot, "LOWMAGEXPLIVE", calibration.LowMagExpLive)))
            {
                return false;
            }
                     
            // The three extra exposure values are sent only when this instance is a BTMDeviceHost;
            // other hosts skip them.
            if (this is BTMDeviceHost) //If BTM send these values
            {
                if (!SendCalibrationParameter(calibration, String.Format(CultureInfo.InvariantCulture, "{0} {1} {2}",
                   calibration.MemorySlot, "HIGHMAGEXPLIVE", calibration.HighMagExpLive)))
                {
                    return false;
                }

                if (!SendCalibrationParameter(calibration, String.Format(CultureInfo.InvariantCulture, "{0} {1} {2}",
                   calibration.MemorySlot, "LOWMAGEXPSTILL", calibration.LowMagExpStill)))
                {
                    return false;
                }

                if (!SendCalibrationParameter(calibration, String.Format(CultureInfo.InvariantCulture, "{0} {1} {2}",
                   calibration.MemorySlot, "HIGHMAGEXPSTILL", calibration.HighMagExpStill)))
                {
                    return false;
                }
            }
  
            if (!SendCalibrationParameter(calibration, String.Format(CultureInfo.InvariantCulture, "{0} {1} {2}",
               calibration.MemorySlot, "SUPPORTEDFIBERS", calibration.SupportedFibers)))
            {
                return false;
            }

            if (!SendCalibrationParameter(calibration, String.Format(CultureInfo.InvariantCulture, "{0} {1} {2}",
               calibration.MemorySlot, "SORTINDEX", calibration.SortIndex)))
            {
                return false;
            }

            if (!SendCalibrationParameter(calibration, String.Format(CultureInfo.InvariantCulture, "{0} {1} {2}",
               calibration.MemorySlot, "MINFOCUS", calibration.MinFocus)))
            {
                return false;
            }

            if (!SendCalibrationParameter(calibration, String.Format(CultureInfo.InvariantCulture, "{0} {1} {2}",
               calibration.MemorySlot, "NOMINALFOCUS", calibration.NominalFocus)))
            {
                return false;
            }

            // DynamicMPP is sent as BoolOnOff ON or OFF rather than as a C# bool.
            if (!SendCalibrationParameter(calibration, String.Format(CultureInfo.InvariantCulture, "{0} {1} {2}",
               calibration.MemorySlot, "AUTOSIZECAL", calibration.DynamicMPP ? BoolOnOff.ON : BoolOnOff.OFF)))
            {
                return false;
            }

            // Because of the short-circuit &&, the offset is sent only for the FVA family, and a
            // failed send aborts only when it was attempted.
            if (this.DeviceFamily == DeviceFamily.FVA && !SendCalibrationParameter(calibration, String.Format(CultureInfo.InvariantCulture, "{0} {1} {2}",
               calibration.MemorySlot, "TIPAFOFFSET", calibration.AutoFocusOffset)))
            {
                return false;
            }

            // GAIN is sent only after LoadCalibrations has found a calibration with Gain ≥ 0;
            // otherwise it is skipped.
            if (this.SupportsCalibrationGain && !SendCalibrationParameter(calibration, String.Format(CultureInfo.InvariantCulture, "{0} {1} {2}",
               calibration.MemorySlot, "GAIN", calibration.Gain)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Performs the reset function on the device.
        /// </summary>
        public void Reset()
        {
            // Fire-and-forget: nothing waits for a device reply.
            _Reset.Execute();
        }

        /// <summary>
        /// Captures a still image on the device.
        /// </summary>
        public void Capture()
        {
            // Fire-and-forget. The captured image comes back later through the NewStillImage and
            // progress events.
            _Capture.Execute();
        }

        /// <summary>
        /// Sends the supplied firmware to the device for update.
        /// </summary>
        /// <param name="data">The binary data to use for update.</param>
        /// <returns>An indicator of the success or failure of the update.</returns>
        public new FirmwareResult UpdateFirmware(byte[] data)
        {
            // Declared with new, so this public method hides the base member and simply passes the
            // data through to it.
            return base.UpdateFirmware(data);
        }

        /// <summary>
        /// Performs a factory reset on the device.
        /// </summary>
        /// <returns>An indicator of the success or failure of the reset.</returns>
        public FactoryResetResult FactoryReset(IP5000iFactoryResetPackage package)
        {
            // Rejects a package of the wrong firmware family with ArgumentException before any
            // data is sent. The package must also implement IP5000iFirmwarePackage, or the cast
            // below throws.
            if (package.Family != Devices.Firmware.FirmwareFamily.P5000i)
            {
                throw new ArgumentException("The given factory reset package is not for P5000i.");
            }
            // Picks the firmware image for this device's model and current firmware version.
            var data = ((IP5000iFirmwarePackage)package).GetHex(this.Model, this.FirmwareVersion);
            //Resetting back to factory always kills the existing in app FW so
            //send down the hex.
            if (base.UpdateFirmware(data) != FirmwareResult.FirmwareSuccess)
            {
                return FactoryResetResult.Error;
            }
            // Finalizes with "FR FINALIZE", waiting up to 60000. Only a response of exactly "0"
            // counts as success.
            if (this._stringMsgSynchronizer.SendAndReceive("FR FINALIZE", 60000).Response != "0")
            {
                return FactoryResetResult.Error;
            }
            return FactoryResetResult.Success;
        }

        /// <summary>
        /// Cleans up this object and allows for GC if no references are outstanding.
        /// </summary>
        public new void Dispose()
        {
            // Declared with new and only calls base.Dispose.
            base.Dispose();
        }

        /// <summary>
        /// Set the inspection profile on device.
        /// </summary>
        public void SetProfile(SCFInspectionProfile profile)
        {
            //Speed perf check
            if(ReferenceEquals(this._profile, profile))
            {
                return;
            }

            this._profile = profile;

            // A null profile is stored but nothing is sent. The next non-null profile is then
            // always sent, because it differs from null.
            if(this._profile != null)
            {
                // The profile command comes first, then an echo command carrying
                // "SET_PROFILE_COMPLETE"; nothing here waits for the echo.
                _setProfileCmd.Execute(this._profile);
                _echoCommand.Execute("SET_PROFILE_COMPLETE");
            }
        }

        /// <summary>
        /// Get the inspection profile on device.
        /// </summary>
        public SCFInspectionProfile Profile
        {
            // Returns the profile last given to SetProfile, not a value read from the device.
            get
            {
                return this._profile;
            }
        }

        /// <summary>
        /// Returns at once. The result arrives later through
        /// testFinishedDeviceEvent_MessageReceived, which sets TestErrorCode and raises
        /// TestFinished.
        /// </summary>
        public void TestFiber()
        {
            _testFiberCmd.Execute();
        }

        /// <summary>
        /// Holds the error code from the last TestFinished package, or the enum default if no test
        /// has finished.
        /// </summary>
        public TestErrorCode TestErrorCode
        {
            get
            {
                return _testErrorCode;
            }
        }

        /// <summary>
        /// A cached value is returned directly. Otherwise the device is queried, and result holds
        /// whatever GetValue produced, even after a failed query.
        /// </summary>
        public USBAppState USBAppState
        {
            get
            {
                USBAppState result;
                if (this._usbAppState.ValueInitialized)
                {
                    result = _usbAppState.Value;
                }
                else
                {
                    _usbAppState.GetValue(WaitTimeOut.Default, out result);
                }
                return result;
            }
        }

        /// <summary>
        /// True when the model string ends in "-v" in any case. For example, "ABC-V" gives true; a
        /// null model gives false.
        /// </summary>
        public bool IsDalradexEdition
        {
            get
            {
                return (null != this.Model) && this.Model.ToLower().EndsWith("-v");
            }
        }

        #endregion

        /// <summary>
        /// This class only reads these flags. Derived hosts set them, and GetTimeoutOffset uses
        /// them to lengthen the calibration load wait.
        /// </summary>
        public virtual bool IsDeviceBusy { get; protected set; }

        public virtual bool IsRunningAutofocus { get; protected set; }

        public virtual bool IsRunningTest { get; protected set; }

        public virtual bool IsSaving { get; protected set; }

        /// <summary>
        /// Checked in a fixed order, and the first true flag wins. Autofocus, saving and busy each
        /// add LoadCalsTimeout (10000); a running test adds 60 seconds as 60000 milliseconds. For
        /// example, when both IsRunningAutofocus and IsRunningTest are true, the result is 10000.
        /// </summary>
        protected virtual int GetTimeoutOffset()
        {
            if (this.IsRunningAutofocus)
            {
                return LoadCalsTimeout;
            }
            if (this.IsRunningTest)
            {
                return (int)TimeSpan.FromSeconds(60).TotalMilliseconds;
            }
            if (this.IsSaving)
            {
                return LoadCalsTimeout;
            }
            if (this.IsDeviceBusy)
            {
                return LoadCalsTimeout;
            }
            return 0;
        }

        /// <summary>
        /// Passes a null magnification and waits up to LoadCalsTimeout for the buffer file.
        /// </summary>
        public bool GetCameraBuffer(out SmartFiberFile file)
        {
            return _getCamBuf.ExecuteAndWait((WaitTimeOut)LoadCalsTimeout, out file, null);
        }

        /// <summary>
        /// Same as the overload above, but the requested magnification is sent with the call.
        /// </summary>
        public bool GetCameraBuffer(out SmartFiberFile file, ZoomLevel mag)
        {
            return _getCamBuf.ExecuteAndWait((WaitTimeOut)LoadCalsTimeout, out file, mag);
        }

        /// <summary>
        /// Shared across all instances and starts empty. Nothing in this class adds to it or reads
        /// it.
        /// </summary>
        public static List<string> ForceUSBFSDevices = new List<string>();
        /// <summary>
        /// Shared version threshold; this class does not compare against it.
        /// </summary>
        public static Version MinNTSCVersion = new Version(1, 1, 0, 508);
        public static Version MinRSUVersion = new Version(1, 2, 107, 1045);
    }
}
