/*
 * Wraps an optical power meter behind an IOPMDeviceInterface. It turns the interface's named
 * messages into typed properties, functions, commands and events, and adds host-side logic over
 * them. The constructor registers every device member, connects, reads the serial number and, if
 * that succeeds, tries the challenge/response unlock. Incoming readings pass through
 * readingValueProp_MessageReceived, which uses the cached stored-wavelength table
 * (_storedWavelengths) and the local IsInRefMode flag to adjust the reading and add pass/limit
 * data before ReadingReceived is raised. The stored-wavelength methods keep that cache in step
 * with the device. Serial-number parsing sets HardwareVersion, which later selects the
 * firmware-version, firmware-image and boot paths.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using EVTARA.FIT.Devices;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.DotNetCommons.Collections;
using EVTARA.FIT.DotNetCommons.Threading;
using EVTARA.FIT.Logging;

namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// Encapsulates a connection to an OPM device through something like the USBPowerMeterInterface. 
    /// </summary>
    public class OPMDeviceHost : DeviceHostBase, IDiscoverable
    {
        #region - Fields -

        /// <summary>
        /// Shared by all instances and by the static helpers, such as GetDateTimeFromSerialNumber,
        /// which logs conversion failures here.
        /// </summary>
        protected static readonly ILogger Logger = LoggingService.GetLogger("OPMDeviceHost");

        /// <summary>
        /// A fixed read-only list shared by every instance; nothing in this class reads it.
        /// </summary>
        public static readonly ReadOnlyCollection<int> DefaultWavelengths
            = new ReadOnlyCollection<int>(new List<int> {820, 850, 980, 1300, 1310, 1480, 1490, 1550, 1625});

        /// <summary>
        /// Holds the named system mutex that the static constructor opens or creates, so it lives
        /// as long as the type does.
        /// </summary>
        private static Mutex _AlreadyRunningMutex;

        /// <summary>
        /// Device type as reported or assigned; DeviceType, ModelInfo and the per-type branches in
        /// reading handling, reference mode and firmware selection all read its Value.
        /// </summary>
        internal DeviceTypeProperty _deviceTypeProp;
        private ReadOnlyDeviceProperty<Version> _firmwareVersionProp;
        private ReadOnlyDeviceProperty<Version> _firmwareVersionV2Prop;
        private ReadOnlyDeviceProperty<byte[]> _serialNumberProp;
        private DeviceFunction<byte[]> _unlockChallengeFunc;
        private DeviceFunction<bool, byte[]> _unlockFunc;
        private DeviceProperty<int> _wavelengthProp;
        private DeviceProperty<double> _thresholdValueProp;
        private ReadingValuesProperty _readingValueProp;
        private DeviceProperty<bool> _autoWavelengthMode;
        private DeviceProperty<bool> _permPowerMode;
        private DeviceProperty<IDictionary<int, StoredWavelength>> _storedWavelengthsProp;
        private DeviceFunction<bool, int> _addStoredWavelength;
        private DeviceFunction<bool, int> _delStoredWavelength;
        private DeviceEvent<bool> _buttonPress;
        private DeviceEvent<bool> _buttonRelease;
        private DeviceEvent<byte[]> _calMessageReceived;
        protected DeviceProperty<int> _storedValueCount;
        private DeviceFunction<bool> _clearStoredValues;
        protected DeviceFunction<IReadingValues, byte> _requestStoredValue;
        private DeviceProperty<bool> _isRefModeProp;
        private DeviceFunction<bool> _setReference;
        private DeviceCommand<string> _updateWavelengthParameter;

        /// <summary>
        /// Backing field for IsUnlocked; TryUnlock sets it and a reconnect clears it.
        /// </summary>
        protected bool _isUnlocked;
        DeviceCommand _bootDevice;
        /// <summary>
        /// Host-side cache of the device's stored wavelengths, keyed by wavelength. It stays null
        /// until GetStoredWavelengths, AddStoredWavelength or DelStoredWavelength loads it. Reading
        /// handling, SetRefMode, SetReference and UpdateWavelengthInfo read or update entries in
        /// it, and hold the reference values used while in reference mode.
        /// </summary>
        protected IDictionary<int, StoredWavelength> _storedWavelengths;
        DeviceFunction<bool, string> _EchoUpdateWavelengthComplete;
        DeviceCommand<string> _AdHocCommand;
        DeviceFunction<ResistorCalibrationInfo, ResistorCalibrationInfo> _CalibrateResistor;
        DeviceFunction<UpperResistorCalibrationInfo, UpperResistorCalibrationInfo> _CalibrateUpperResistor;
        DeviceFunction<WavelengthCalibrationInfo, WavelengthCalibrationInfo> _CalibrateWavelength;
        ReadOnlyDeviceProperty<CalibrationValues> _CalibrationValues;
        protected DeviceFunction<string> _SendWaveCalComplete;
        protected DeviceFunction<string> _SendUpperCalComplete;
        DeviceProperty<int> _DevicePowerLevel;
        private DeviceCommand _bootIntoV2FwUpdateMode;

        #endregion

        /// <summary>
        /// Raised once per accepted reading, after derived-class filtering and any reference and
        /// limit adjustments.
        /// </summary>
        public event Action<IReadingValues> ReadingReceived;
        public event EventHandler ButtonPressed, ButtonReleased;
        public event EventHandler<DotNetCommons.EventArgs<byte[]>> CalibrationReceived;

        #region - Constructors -

        /// <summary>
        /// Model string captured from the interface after Connect; ModelInfo replaces the
        /// placeholder "HID" with the resolved device type name.
        /// </summary>
        string _modelInfo;
        /// <summary>
        /// Used to rethrow interface processing-thread exceptions on the marshaller's thread rather
        /// than the thread that hit them.
        /// </summary>
        IThreadMarshaller _threadMarshaller;

        /// <summary>
        /// Creation order matters. All members are built and registered before Connect so that no
        /// incoming message arrives before its handler exists. Reconnected is hooked only after the
        /// first connect. The unlock is attempted only when GetSerialNumber succeeds, because the
        /// challenge response is built from the serial number that GetSerialNumber passes to
        /// ChallengeResponse.SetSerialNo.
        /// </summary>
        public OPMDeviceHost(IOPMDeviceInterface deviceInterface)
            : base(deviceInterface)
        {
            _threadMarshaller = ThreadMarshallerService.GetThreadMarshaller();
            // Both the input and output processing threads report through the same handler, which
            // marks each exception handled before forwarding it.
            deviceInterface.InputProcException += deviceInterface_MessageProcException;
            deviceInterface.OutputProcException += deviceInterface_MessageProcException;

            // ORCA interfaces get their type from the interface flag; other devices start as
            // Unknown and learn their type from the device.
            _deviceTypeProp = new DeviceTypeProperty(deviceInterface.IsORCA ? DeviceType.ORCA : DeviceType.Unknown, _deviceInterface);
            RegisterMember(_deviceTypeProp);

            _firmwareVersionProp = new ReadOnlyDeviceProperty<Version>("FirmwareVersion", "FirmwareVersion", _deviceInterface);
            RegisterMember(_firmwareVersionProp);

            _firmwareVersionV2Prop = new ReadOnlyDeviceProperty<Version>("FirmwareVersionV2", "FirmwareVersionV2", _deviceInterface);
            RegisterMember(_firmwareVersionV2Prop);

            _serialNumberProp = new ReadOnlyDeviceProperty<byte[]>("SerialNumber", "SerialNumber", _deviceInterface);
            RegisterMember(_serialNumberProp);

            _unlockChallengeFunc = new DeviceFunction<byte[]>("UnlockChallenge", _deviceInterface);
            // The unlock challenge and response are registered as input handlers, not through
            // RegisterMember like the other members.
            RegisterInputHandler(_unlockChallengeFunc);

            _unlockFunc = new DeviceFunction<bool, byte[]>("Unlock", _deviceInterface);
            RegisterInputHandler(_unlockFunc);

            _readingValueProp = new ReadingValuesProperty(_deviceTypeProp, _deviceInterface);
            // Every reading the device sends is routed to readingValueProp_MessageReceived before
            // subscribers see it.
            _readingValueProp.MessageReceived += readingValueProp_MessageReceived;
            RegisterMember(_readingValueProp);

            // Wavelength, auto-wavelength mode and reference mode are each built on the
            // reading-values property rather than as separate named messages.
            _wavelengthProp = new WavelengthProperty(_readingValueProp, _deviceInterface);
            RegisterMember(_wavelengthProp);

            _autoWavelengthMode = new AutoWavelengthModeProperty(_readingValueProp, _deviceInterface);
            RegisterMember(_autoWavelengthMode);

            _thresholdValueProp = new DeviceProperty<double>("Threshold", "Threshold", _deviceInterface);
            RegisterMember(_thresholdValueProp);

            _permPowerMode = new DeviceProperty<bool>("PermPowerMode", "SetPermMode", _deviceInterface);
            RegisterMember(_permPowerMode);

            _storedWavelengthsProp = new DeviceProperty<IDictionary<int, StoredWavelength>>("StoredWavelengths",
                                                                                            "StoredWavelengths", _deviceInterface);
            RegisterMember(_storedWavelengthsProp);

            _addStoredWavelength = new DeviceFunction<bool, int>("AddStoredWavelength", _deviceInterface);
            RegisterMember(_addStoredWavelength);

            _delStoredWavelength = new DeviceFunction<bool, int>("DelStoredWavelength", _deviceInterface);
            RegisterMember(_delStoredWavelength);

            _storedValueCount = new DeviceProperty<int>("StoredValueCount", "StoredValueCount", _deviceInterface);
            RegisterMember(_storedValueCount);

            _clearStoredValues = new DeviceFunction<bool >("ClearStoredValues", _deviceInterface);
            RegisterMember(_clearStoredValues);

            _requestStoredValue = new StoredReadingFunction(_deviceTypeProp, _deviceInterface);
            RegisterMember(_requestStoredValue);

            _isRefModeProp = new RefModeProperty(_readingValueProp, _deviceInterface);
            RegisterMember(_isRefModeProp);
            _isRefModeProp.PropertyChanged += isRefMode_PropertyChanged;

            _setReference = new DeviceFunction<bool>("SetReference", _deviceInterface);
            RegisterMember(_setReference);

            _updateWavelengthParameter = new DeviceCommand<string>("UpdateWavelengthParameter", _deviceInterface);
            RegisterMember(_updateWavelengthParameter);

            _EchoUpdateWavelengthComplete = new DeviceFunction<bool, string>("EchoUpdateWavelengthComplete", _deviceInterface);
            RegisterMember(_EchoUpdateWavelengthComplete);

            _CalibrateResistor = new DeviceFunction<ResistorCalibrationInfo, ResistorCalibrationInfo>("SendCalCommand", _deviceInterface);
            RegisterMember(_CalibrateResistor);

            _CalibrateUpperResistor = new DeviceFunction<UpperResistorCalibrationInfo, UpperResistorCalibrationInfo>("SendUpperCalCommand", _deviceInterface);
            RegisterMember(_CalibrateUpperResistor);

            _CalibrateWavelength = new DeviceFunction<WavelengthCalibrationInfo, WavelengthCalibrationInfo>("SendWaveCalCommand", _deviceInterface);
            RegisterMember(_CalibrateWavelength);

            _SendWaveCalComplete = new DeviceFunction<string>("SendWaveCalComplete", _deviceInterface);
            RegisterMember(_SendWaveCalComplete);

            _SendUpperCalComplete = new DeviceFunction<string>("SendUpperCalComplete", _deviceInterface);
            RegisterMember(_SendUpperCalComplete);

            _CalibrationValues = new ReadOnlyDeviceProperty<CalibrationValues>("CalibrationValues", "CalibrationValues", _deviceInterface);
            RegisterMember(_CalibrationValues);

            _DevicePowerLevel = new DeviceProperty<int>("DevicePowerLevel", "DevicePowerLevel", _deviceInterface);
            RegisterMember(_DevicePowerLevel);

            // The three commands below are created but not registered, so they are only used to
            // send, through BootDevice, SendCommand and BootIntoV2FwUpdateMode.
            _bootDevice = new DeviceCommand("BootDevice", _deviceInterface);

            _AdHocCommand = new DeviceCommand<string>("AdHocCommand", _deviceInterface);

            _bootIntoV2FwUpdateMode = new DeviceCommand("BootIntoV2FwUpdateMode", _deviceInterface);

            // Button and calibration events are registered and then subscribed so their payloads
            // are forwarded as this class's own events.
            _buttonPress = new DeviceEvent<bool>("ButtonPress");
            _buttonRelease = new DeviceEvent<bool>("ButtonRelease");
            _calMessageReceived = new DeviceEvent<byte[]>("CalMessageReceived");
            RegisterMember(_calMessageReceived);
            RegisterMember(_buttonPress);
            RegisterMember(_buttonRelease);
            _buttonRelease.MessageReceived += buttonRelease_MessageReceived;
            _buttonPress.MessageReceived += buttonPress_MessageReceived;
            _calMessageReceived.MessageReceived += calMessageReceived_MessageReceived;
            _deviceInterface.Connect();
            _modelInfo = deviceInterface.ModelInfo;
            deviceInterface.Reconnected += new EventHandler(deviceInterface_Reconnected);
            byte[] scratch;
            // The serial bytes are not kept here; the call matters for its side effects on
            // HardwareVersion, V2SerialNumber and the challenge serial.
            if (GetSerialNumber(out scratch))
            {
                TryUnlock();
            }
        }
        #endregion

        #region - USB Device Members -

        /// <summary>
        /// Filters out a SerialNumber message whose payload is not a byte array before base
        /// dispatch, so the serial-number property only ever receives byte[] data; every other
        /// message passes straight through.
        /// </summary>
        protected override void OnInputMessage(InterfaceMessage msg)
        {
            if (msg.MessageType is string && (string)msg.MessageType == "SerialNumber")
                if (!(msg.Data is byte[]))
                    return;

            base.OnInputMessage(msg);
        }

        /// <summary>
        /// Checking Handled first means a given exception is forwarded at most once, even if
        /// another subscriber saw it already. The exception is wrapped in
        /// MessageProcThreadException and thrown from inside an action posted asynchronously to the
        /// marshaller, so it surfaces on that thread.
        /// </summary>
        void deviceInterface_MessageProcException(object sender, ExceptionEventArgs e)
        {
            // throw any unhandled exceptions associated with the input/output data processing threads
            if (!e.Handled)
            {
                e.Handled = true;
                _threadMarshaller.InvokeAsync(new Action(() => { throw new MessageProcThreadException(e.Exception); }));
            }
        }

        /// <summary>
        /// After a reconnect the device is queried for its firmware version with a 1000 ms wait,
        /// and the result is discarded. The unlock state is reset so callers must unlock again, and
        /// OPMFirmwareUpdater is told about the reconnect.
        /// </summary>
        void deviceInterface_Reconnected(object sender, EventArgs e)
        {
            Logger.Debug("Device interface reconnected.");

            // Try to get the firmware version.
            Version notNeeded;
            _firmwareVersionProp.GetValue(1000, out notNeeded);
            IsUnlocked = false;

            OPMFirmwareUpdater.OnDevIntReconnected();
        }

        /// <summary>
        /// Mirrors the device-reported reference mode into IsInRefMode, which raises
        /// PropertyChanged only on an actual change.
        /// </summary>
        void isRefMode_PropertyChanged(object sender, PropertyChangedEventArgs<bool> args)
        {
            IsInRefMode = args.NewValue;
        }

        /// <summary>
        /// Forwards the raw calibration payload unchanged to CalibrationReceived subscribers, if
        /// any.
        /// </summary>
        void calMessageReceived_MessageReceived(byte[] obj)
        {
            Logger.Debug("Calibration Message Received");
            if (CalibrationReceived != null)
                CalibrationReceived(this, new DotNetCommons.EventArgs<byte[]>(obj));
        }

        /// <summary>
        /// The bool payload of the button events is ignored; only the fact of a press or release is
        /// forwarded.
        /// </summary>
        void buttonPress_MessageReceived(bool obj)
        {
            Logger.Debug("Button Pressed");
            if (ButtonPressed != null)
                ButtonPressed(this, new System.EventArgs());
        }

        void buttonRelease_MessageReceived(bool obj)
        {
            Logger.Debug("Button Released");
            if (ButtonReleased != null)
                ButtonReleased(this, new System.EventArgs());
        }

        /// <summary>
        /// Processes each reading in order: the derived-class hook may replace or drop it; on
        /// MP_60, MP_80 and ORCA the reading may be rebased on the cached reference; then, if the
        /// wavelength is cached, the limit data is added. For other types the device-reported ref
        /// flag drives IsInRefMode instead.
        /// </summary>
        void readingValueProp_MessageReceived(IReadingValues reading)
        {
            // Give derived classes an opportunity to modify or suppress reading.
            if (!OnReadingValuesReceived(ref reading))
                return;

            // MP_60, MP_80 and ORCA keep reference mode on the host side (see SetRefMode), so
            // their readings are rebased here rather than trusting the device's ref flag.
            switch (DeviceType)
            {
                case DeviceType.MP_60:
                case DeviceType.MP_80:
                case DeviceType.ORCA:
                    {
                        // Don't let minnow tell us that reference mode has been turned on at whatever wavelength we're at.
                        short wl = (short)reading.Wavelength;
                        if (IsInRefMode)
                        {
                            if (_storedWavelengths != null)
                            {
                                if (_storedWavelengths.ContainsKey(wl))
                                {
                                    // A new ReadingValues is built rather than changing the
                                    // incoming object. Example: a raw reading of -12.5 with a
                                    // cached reference of -3.0 gives -9.5, with every other field
                                    // copied across.
                                    ReadingValues newReading = new ReadingValues();
                                    double refValue = _storedWavelengths[wl].Reference;

                                    newReading.Reading = reading.Reading - refValue;
                                    newReading.IsAutoWavelength = reading.IsAutoWavelength;
                                    newReading.Frequency = reading.Frequency;
                                    newReading.IsRefMode = IsInRefMode;
                                    newReading.IsThresholdExceeded = reading.IsThresholdExceeded;
                                    newReading.ReadingType = reading.ReadingType;
                                    newReading.ResistorValue = reading.ResistorValue;
                                    newReading.Temperature = reading.Temperature;
                                    newReading.Wavelength = reading.Wavelength;

                                    // Auxiliary data is copied only when the new reading's AuxInfo
                                    // is a PropertyBag; the Reference value is then set on AuxInfo
                                    // in either case.
                                    if (newReading.AuxInfo is PropertyBag)
                                        ((PropertyBag)newReading.AuxInfo).CopyFrom(reading.AuxInfo);
                                    // Minnow always sends the device's power reference when sending readings,
                                    // so we will want to override that value with the one from the _storedWavelengths struct.
                                    // This is because the user may have requested a new reference without the intercom messages getting updated.
                                    newReading.AuxInfo.Set("Reference", refValue);

                                    reading = newReading;
                                }
                            }
                        }
                    }
                    break;

                // Types not listed above report reference mode in each reading, so the host flag
                // follows the device.
                default:
                    IsInRefMode = reading.IsRefMode;
                    break;
            }

            // Adds limit data whenever the reading's wavelength is cached. In reference mode the
            // reference is added back before the comparison, so the check is always against the
            // absolute level. Example: relative -9.5 plus reference -3.0 gives -12.5, which passes
            // a LowLimit of -20.
            if (_storedWavelengths != null && _storedWavelengths.ContainsKey(reading.Wavelength))
            {
                StoredWavelength sw = _storedWavelengths[reading.Wavelength];
                // A LowLimit of NaN means no pass check, so "Passes" is added only for real
                // limits, while "LowLimit" is always added.
                if (!Double.IsNaN(sw.LowLimit))
                {
                    bool passes = false;
                    if (IsInRefMode)
                        passes = (reading.Reading + sw.Reference) >= sw.LowLimit;
                    else
                        passes = reading.Reading >= sw.LowLimit;
                    reading.AuxInfo.Set("Passes", passes);
                }

                reading.AuxInfo.Set("LowLimit", sw.LowLimit);
                // Keeps a Reference already set during the rebasing above, and otherwise supplies
                // the cached one.
                if (!reading.AuxInfo.HasProperty("Reference"))
                    reading.AuxInfo.Set("Reference", sw.Reference);
            }
            RaiseReadingReceivedEvent(reading);
        }

        /// <summary>
        /// Raises the ReadingReceived event of this class.
        /// </summary>
        /// <param name="reading">The reading.</param>
        protected void RaiseReadingReceivedEvent(IReadingValues reading)
        {
            // Protected so derived classes can raise ReadingReceived with readings they build
            // themselves.
            if (ReadingReceived != null)
                ReadingReceived(reading);
        }

        /// <summary>
        /// Called after reading values are received from the device.
        /// </summary>
        /// <param name="readings">The readings.</param>
        /// <returns></returns>
        protected virtual bool OnReadingValuesReceived(ref IReadingValues readings)
        {
            // The base hook accepts every reading unchanged; an override returns false to drop a
            // reading or assigns the ref parameter to replace it.
            return true;
        }

        #endregion

        #region - Public Interface -

        /// <summary>
        /// Both values are read live from the interface, not cached here.
        /// </summary>
        public object ConnectionPathID
        {
            get { return _deviceInterface.ConnectionPathID; }
        }

        public bool IsConnected
        {
            get { return _deviceInterface.IsConnected; }
        }

        public DeviceType DeviceType
        {
            get { return _deviceTypeProp.Value; }
        }

        /// <summary>
        /// Attempt to retrieve model info from the USB Device.
        /// </summary>
        public string ModelInfo
        {
            // Only the placeholder "HID" triggers a device-type query. On success the enum name
            // becomes the cached model, with underscores turned into dashes, so MP_60 becomes
            // "MP-60". On failure "HID" is returned and the query is retried on the next access.
            get
            {
                if(_modelInfo == "HID")
                {
                    DeviceType dt;
                    if(GetDeviceType(WaitTimeOut.Default, out dt))
                        _modelInfo = dt.ToString().Replace("_", "-");
                }

                return _modelInfo;
            }
        }

        public void RequestDeviceType()
        {
            // ORCA types are fixed at construction, so only other devices are asked.
            if(!((IOPMDeviceInterface)_deviceInterface).IsORCA)
                _deviceTypeProp.RequestValue();
        }

        /// <summary>
        /// The interface flags are checked first: ORCA, then OLP87. These return true at once
        /// without any device traffic; only other devices wait on the type property for up to
        /// timeOut.
        /// </summary>
        public bool GetDeviceType(WaitTimeOut timeOut, out DeviceType dt)
        {
            // ORCA and OLP87 types are assigned by software.
            if (((IOPMDeviceInterface)_deviceInterface).IsORCA)
            {
                dt = DeviceType.ORCA;
                return true;
            }
            else if (((IOPMDeviceInterface)_deviceInterface).IsOLP87)
            {
                dt = DeviceType.OLP87;
                return true;
            }
            else
                return _deviceTypeProp.GetValue(timeOut, out dt);
        }

        public Version FirmwareVersion
        {
            get { return _firmwareVersionProp.Value; }
        }

        public void RequestFirmwareVersion()
        {
            _firmwareVersionProp.RequestValue();
        }

        public bool GetFirmwareVersion(WaitTimeOut timeOut, out Version value)
        {
            return _firmwareVersionProp.GetValue(timeOut, out value);
        }

        /// <summary>
        /// Gets the firmware version for the V2 Pcb.
        /// </summary>
        /// <value>The firmware version V2.</value>
        public Version FirmwareVersionV2
        {
            // Depends on HardwareVersion, which GetSerialNumber sets. Hardware 1 reports 0.0.
            // Hardware 2 queries the V2 property once, with a 500 ms wait, and then returns its
            // value. Any other value, including the default 0 before a serial has been read, gives
            // null.
            get
            {
                switch (HardwareVersion)
                {
                    case 1:
                        return new Version(0, 0);
                    case 2:
                        if (!_firmwareVersionV2Prop.ValueInitialized)
                        {
                            Version version;
                            _firmwareVersionV2Prop.GetValue(500, out version);
                        }
                        return _firmwareVersionV2Prop.Value;
                }

                return null;
            }
        }

        public byte[] SerialNumber
        {
            get
            {
                // ORCA serials come from the interface string as its UTF-8 bytes, not from the
                // device property, so the two forms differ from what GetSerialNumber returns for
                // ORCA.
                if (((IOPMDeviceInterface)_deviceInterface).IsORCA)
                    return UTF8Encoding.UTF8.GetBytes(((IOPMDeviceInterface)_deviceInterface).SerialNumber);
                else
                    return _serialNumberProp.Value;
            }
        }

        /// <summary>
        /// Returns the serial bytes and, as a side effect, seeds ChallengeResponse and sets
        /// HardwareVersion and V2SerialNumber from them. ORCA and OLP87 interfaces answer from
        /// their serial string and always return true, even when the string is null, in which case
        /// bytes is null.
        /// </summary>
        public bool GetSerialNumber(out byte[] bytes)
        {
            IOPMDeviceInterface deviceInterface = _deviceInterface as IOPMDeviceInterface;
            if(deviceInterface != null)
            {
                if (deviceInterface.IsORCA || deviceInterface.IsOLP87)
                {
                    if (deviceInterface.SerialNumber != null)
                    {
                        // For ORCA the string is read as a hex number, so "0x1A2B3C4D" becomes
                        // uint 0x1A2B3C4D, turned into four bytes in the platform's byte order.
                        // uint.Parse throws on a string that is not valid hex.
                        string strSerNo = deviceInterface.SerialNumber.Replace("0x", "");
                        if (deviceInterface.IsORCA)
                        {
                            uint value = uint.Parse(strSerNo, System.Globalization.NumberStyles.HexNumber);
                            bytes = BitConverter.GetBytes(value);
                        }
                        else
                        {
                            // OLP87 serial number is an 8 character, alpha numeric string
                            bytes = Encoding.ASCII.GetBytes(strSerNo);
                        }
                    }
                    else
                        bytes = null;

                    return true;
                }
            }

            // Other devices are asked for the property with a 1000 ms wait.
            var result = _serialNumberProp.GetValue(1000, out bytes);
            if (result)
            {
                // Serials shorter than seven bytes are copied into a zero-filled seven-byte buffer
                // before being given to ChallengeResponse. Example: a five-byte serial gets two
                // trailing zero bytes. HardwareVersion is not changed on this path.
                if (bytes.Length < 7)
                {
                    byte[] tempBuffer = new byte[7];
                    Array.Clear(tempBuffer, 0, tempBuffer.Length);
                    Array.Copy(bytes, tempBuffer, bytes.Length);

                    ChallengeResponse.SetSerialNo(tempBuffer);
                }
                else if (IsV2SerialNumber(bytes))
                {
                    HardwareVersion = 2;
                    V2SerialNumber = GetV2SerialNumber(bytes);
                    ChallengeResponse.SetSerialNo(bytes);
                }
                else
                {
                    HardwareVersion = 1;
                    ChallengeResponse.SetSerialNo(bytes);
                }
            }
            else
            {
                // On timeout ChallengeResponse still gets a seven-byte serial, so a later response
                // build has a value of the expected length.
                ChallengeResponse.SetSerialNo(new byte[7]);
            }
            return result;
        }

        /// <summary>
        /// The setter raises PropertyChanged only when the value actually changes.
        /// </summary>
        public bool IsUnlocked
        {
            get { return _isUnlocked; }
            set 
            { 
                if(_isUnlocked != value)
                {
                    _isUnlocked = value;
                    NotifyPropertyChanged("IsUnlocked");
                }
            }
        }

        /// <summary>
        /// Only MinnowDeviceInterface and PowerChekDeviceInterface need an unlock; every other
        /// interface returns true without touching IsUnlocked. The challenge is requested with a
        /// 1000 ms wait, turned into a response by ChallengeResponse from the serial set earlier,
        /// and sent with another 1000 ms wait. If either step fails, IsUnlocked ends up false.
        /// </summary>
        public bool TryUnlock()
        {
            if (_deviceInterface is MinnowDeviceInterface || _deviceInterface is PowerChekDeviceInterface)
            {
                byte[] challenge = null;
                bool isUnlocked = false;
                if (_unlockChallengeFunc.ExecuteAndWait(1000, out challenge))
                {
                    challenge = ChallengeResponse.BuildResponse(challenge);
                    _unlockFunc.ExecuteAndWait(1000, out isUnlocked, challenge);
                }
                IsUnlocked = isUnlocked;
                return IsUnlocked;
            }
            return true;
        }

        /// <summary>
        /// The getter returns the wavelength property's current Value, while the setter issues
        /// RequestSetValue with the new wavelength.
        /// </summary>
        public int Wavelength
        {
            get { return _wavelengthProp.Value; }
            set { _wavelengthProp.RequestSetValue(value); }
        }

        public bool GetWavelength(out int value)
        {
            return _wavelengthProp.GetValue(WaitTimeOut.Default, out value);
        }

        public bool AutoWavelengthMode
        {
            get { return _autoWavelengthMode.Value; }
            set { _autoWavelengthMode.RequestSetValue(value); }
        }

        public bool GetAutoWavelengthMode(out bool val)
        {
            return _autoWavelengthMode.GetValue(WaitTimeOut.Default, out val);
        }

        /// <summary>
        /// Both overloads reload the device list straight into the shared _storedWavelengths cache,
        /// so calling either one also refreshes what reading handling and reference mode use. The
        /// output list is empty, never null, when the read fails.
        /// </summary>
        public bool GetStoredWavelengths(WaitTimeOut timeOut, out IList<int> wavelengths)
        {
            bool success = _storedWavelengthsProp.GetValue(timeOut, out _storedWavelengths);
            wavelengths = new List<int>();
            if (success)
                foreach (var wl in _storedWavelengths.Values)
                    wavelengths.Add(wl.Wavelength);

            return success;
        }

        public bool GetStoredWavelengths(WaitTimeOut timeOut, out IList<StoredWavelength> wavelengths)
        {
            bool success = _storedWavelengthsProp.GetValue(timeOut, out _storedWavelengths);
            wavelengths = new List<StoredWavelength>();
            if (success)
                wavelengths.AddRange(_storedWavelengths.Values);

            return success;
        }

        /// <summary>
        /// Loads the cache on first use with a 2000 ms wait, then waits up to 2000 ms for the
        /// device add. After a successful add the wavelength selected before the call is written
        /// back, and a new default StoredWavelength is placed in the cache; adding an existing
        /// wavelength replaces its cached entry.
        /// </summary>
        public bool AddStoredWavelength(int wavelength)
        {
            bool success = true;
            if (_storedWavelengths == null)
                success = _storedWavelengthsProp.GetValue(2000, out _storedWavelengths);
            if (success && _storedWavelengths != null)
            {
                // The selection is read before the add so it can be reassigned afterwards.
                int prevSel = Wavelength;
                _addStoredWavelength.ExecuteAndWait(2000, out success, wavelength);

                if (success && _storedWavelengths != null)
                {
                    Wavelength = prevSel;
                    _storedWavelengths[wavelength] = new StoredWavelength(wavelength);
                }
            }
            return success;
        }

        /// <summary>
        /// Deletes a stored wavelength and, if it was the one selected, picks a replacement from
        /// the cached keys. Example: if the keys enumerate as 850, 1310, 1550 and 1310 is selected,
        /// deleting it selects 1550. Deleting 1550 finds no larger key, so FirstOrDefault gives 0
        /// and the first key, 850, is chosen.
        /// </summary>
        public bool DelStoredWavelength(int wavelength)
        {
            bool success = true;
            if (_storedWavelengths == null)
                success = _storedWavelengthsProp.GetValue(2000, out _storedWavelengths);
            if (success && _storedWavelengths != null)
            {
                int savedSelection = Wavelength;
                _delStoredWavelength.ExecuteAndWait(2000, out success, wavelength);
                if (savedSelection == wavelength)
                {
                    _storedWavelengths.Remove(wavelength);
                    int newWave = _storedWavelengths.Keys.FirstOrDefault(e => e > savedSelection);
                    // FirstOrDefault returns 0 when no larger key exists, which is why 0 triggers
                    // the fallback to the first key; with an empty cache no new selection is sent.
                    if (newWave == 0 && _storedWavelengths.Count > 0)
                        newWave = _storedWavelengths.Keys.First();
                    if (_storedWavelengths.Count > 0)
                        Wavelength = _storedWavelengths[newWave].Wavelength;
                }
                else
                {
                    // When another wavelength is deleted, the saved selection is reassigned and
                    // the deleted entry is dropped from the cache.
                    Wavelength = savedSelection;
                    _storedWavelengths.Remove(wavelength);
                }
            }

            return success;
        }

        // Not all USB device types have a threshold - those that don't should send a threshold of -NaN back.
        public virtual double Threshold
        {
            // The first read fetches the value with the default wait; later reads return the
            // cached property Value without device traffic.
            get 
            {
                // request the value if it hasn't been initialized.
                if (!_thresholdValueProp.ValueInitialized)
                {
                    double value;
                    _thresholdValueProp.GetValue(WaitTimeOut.Default, out value);
                }

                // always return the current value - GetValue will update immediately if it returns true.
                return _thresholdValueProp.Value; 
            }
        }

        /// <summary>
        /// Always queries the device, unlike the Threshold getter, which fetches only once.
        /// </summary>
        public virtual bool GetThreshold(out double value)
        {
            return _thresholdValueProp.GetValue(WaitTimeOut.Default, out value);
        }

        /// <summary>
        /// The boolean result of SetValue is discarded.
        /// </summary>
        public virtual void SetThreshold(double value)
        {
            _thresholdValueProp.SetValue(WaitTimeOut.Default, value);
        }

        public virtual bool GetStoredValueCount(out int count)
        {
            return _storedValueCount.GetValue(1000, out count);
        }

        /// <summary>
        /// Reads the count with a 1000 ms wait, then fetches each index in turn with 500 ms per
        /// item. It stops early after three timed-out items. It returns true only when every item
        /// arrived. Example: a count of 5 with two timeouts yields three readings and false.
        /// </summary>
        public virtual bool GetStoredValues(out IList<IReadingValues> storedValues)
        {
            Logger.Debug("Getting stored values from device...");

            bool success = false;
            storedValues = new List<IReadingValues>();

            int storedValueCount = 0;
            if(_storedValueCount.GetValue(1000, out storedValueCount))
            {
                Logger.Debug("Stored value count: {0}", storedValueCount);

                int errorCount = 0;
                // The index is a byte because the stored-reading function takes a byte argument.
                for (byte i = 0; i < storedValueCount && errorCount < 3; ++i)
                {
                    IReadingValues reading;

                    if (_requestStoredValue.ExecuteAndWait(500, out reading, i))
                        storedValues.Add(reading);
                    else
                    {
                        ++errorCount;
                        Logger.Warn("GetStoredValue timed out on index " + i.ToString());
                    }
                }
                success = storedValues.Count == storedValueCount;
            }
            else
                Logger.Warn("GetStoredValueCount timed out!");

            return success;
        }

        /// <summary>
        /// Returns the device's reported result from the clear; that result stays false when no
        /// answer arrives before the default wait ends.
        /// </summary>
        public bool ClearStoredValues()
        {
            bool rval;
            _clearStoredValues.ExecuteAndWait(WaitTimeOut.Default, out rval);

            return rval;
        }

        /// <summary>
        /// The last reading held by the property, without the host-side adjustments applied to
        /// ReadingReceived readings.
        /// </summary>
        public IReadingValues ReadingValues
        {
            get { return _readingValueProp.Value; }
        }

        public virtual void RequestReadingValues()
        {
            _readingValueProp.RequestValue();
        }

        /// <summary>
        /// Backing field for IsInRefMode; for MP_60, MP_80 and ORCA only SetRefMode changes it, and
        /// for other types incoming readings and the ref-mode property change it.
        /// </summary>
        private bool _isInRefMode;
        public bool IsInRefMode
        {
            get { return _isInRefMode; }
            // | We need to manage this manually to accomodate ORCA, since Minnow will notify us of Reference
            // | readings without us asking it to via ModifyCalMode.  We don't want to invoke the PropertyChanged
            // | event in that case.
            protected set
            {
                if(_isInRefMode != value)
                {
                    _isInRefMode = value;
                    NotifyPropertyChanged("IsInRefMode");
                }
            }
        }

        /// <summary>
        /// For MP_60, MP_80, ORCA and OLP87, reference mode is kept only on the host. Turning it on
        /// or off sends nothing to the device. If the current wavelength is missing from a loaded
        /// cache, an entry is created with the current reading as its reference. Returns true only
        /// when a current reading exists; other types send the mode to the device and return false.
        /// </summary>
        public virtual bool SetRefMode(bool on)
        {
            bool result = false;
            switch (DeviceType)
            {
                // ORCA AND Minnow both use this for now.
                case DeviceType.MP_60:
                case DeviceType.MP_80:
                case DeviceType.ORCA:
                case DeviceType.OLP87:
                    IsInRefMode = on;
                    if (_readingValueProp != null && _readingValueProp.Value != null)
                    {
                        short curWave = (short)_readingValueProp.Value.Wavelength;
                        if (_storedWavelengths != null && !_storedWavelengths.ContainsKey(curWave))
                        {
                            _storedWavelengths[curWave] = new StoredWavelength(curWave);
                            _storedWavelengths[curWave].Reference = _readingValueProp.Value.Reading;
                        }
                        result = true;
                    }
                    break;
                
				// Other types send the mode to the device as well as setting the local flag.
				default:
					IsInRefMode = on;
					_isRefModeProp.SetValue(WaitTimeOut.Default, on);
					break;
            }
            return result;
        }

        /// <summary>
        /// Only ORCA sends anything. Five parameter commands go out, each formatted as wavelength,
        /// parameter name and value to two decimals, for example "1310 REFERENCE -3.50". The call
        /// then waits 1000 ms for the echoed completion. The cache entry is replaced only after a
        /// confirmed save and only if that wavelength is already cached; every other type returns
        /// false.
        /// </summary>
        public virtual bool UpdateWavelengthInfo(StoredWavelength waveInfo)
        {
            bool success = false;

            if (DeviceType == DeviceType.ORCA)
            {
                _updateWavelengthParameter.Execute(
                    String.Format("{0} {1} {2:f2}", waveInfo.Wavelength, "REFERENCE", waveInfo.Reference));
                _updateWavelengthParameter.Execute(
                    String.Format("{0} {1} {2:f2}", waveInfo.Wavelength, "LOW", waveInfo.LowLimit));
                _updateWavelengthParameter.Execute(
                    String.Format("{0} {1} {2:f2}", waveInfo.Wavelength, "LOW_UNIT", waveInfo.LowLimitUnit));
                _updateWavelengthParameter.Execute(
                    String.Format("{0} {1} {2:f2}", waveInfo.Wavelength, "HIGH", waveInfo.HighLimit));
                _updateWavelengthParameter.Execute(
                    String.Format("{0} {1} {2:f2}", waveInfo.Wavelength, "WARNING", waveInfo.WarningLimit));

                _EchoUpdateWavelengthComplete.ExecuteAndWait(1000, out success, "WAVLENGTH_SAVE_COMPLETE");
            }

            if (success && _storedWavelengths.ContainsKey(waveInfo.Wavelength))
                _storedWavelengths[waveInfo.Wavelength] = waveInfo;

            return success;
        }

        /// <summary>
        /// MP_60, MP_80 and ORCA capture the current reading as the cached reference for the
        /// current wavelength, and only if that wavelength is already cached. ORCA also sends the
        /// set-reference command and reports success regardless. Any other type just sends the
        /// command and returns true.
        /// </summary>
        public bool SetReference()
        {
            bool success = false;

            switch (DeviceType)
            {
                case DeviceType.MP_60:
                case DeviceType.MP_80:
                case DeviceType.ORCA:
                    if (_readingValueProp != null && _readingValueProp.Value != null)
                    {
                        short curWave = (short)_readingValueProp.Value.Wavelength;
                        if (_storedWavelengths != null && _storedWavelengths.ContainsKey(curWave))
                        {
                            _storedWavelengths[curWave].Reference = _readingValueProp.Value.Reading;
                            success = true;
                        }
                    }
                    if (DeviceType == DeviceType.ORCA)
                    {
                        _setReference.Execute();
                        success = true;
                    }
                    break;
                
                default:
					_setReference.Execute();
					success = true;
					break;
            }            
            return success;
        }

        /// <summary>
        /// The setter sets the value using the default wait and discards the result.
        /// </summary>
        public bool PermPowerMode
        {
            get { return _permPowerMode.Value; }
            set { _permPowerMode.SetValue(WaitTimeOut.Default, value); }
        }

        /// <summary>
        /// Only resistor indexes 0 to 7 are sent; any other index returns false with calValue null
        /// and no device traffic. Otherwise it waits up to 2000 ms for the device's calibration
        /// block.
        /// </summary>
        public bool SendCalibrationCommand(int resistor, double reading, out ResistorCalibrationInfo calValue)
        {
            bool success = false;
            calValue = null;
            if (resistor >= 0 && resistor < 8)
            {
                var calBlock = new ResistorCalibrationInfo(resistor, reading);
                success = _CalibrateResistor.ExecuteAndWait(2000, out calValue, calBlock);
            }
            return success;
        }

        /// <summary>
        /// The upper-resistor calibration takes only the reading and waits up to 2000 ms.
        /// </summary>
        public bool SendCalibrationCommand(double reading, out UpperResistorCalibrationInfo calValue)
        {
            calValue = null;
            var calBlock = new UpperResistorCalibrationInfo(reading);
            return _CalibrateUpperResistor.ExecuteAndWait(2000, out calValue, calBlock);
        }

        /// <summary>
        /// Wavelength calibration gets the longest wait of the calibration calls, 4000 ms.
        /// </summary>
        public bool SendCalibrationCommand(int wavelength, double reading, out WavelengthCalibrationInfo calValue)
        {
            calValue = null;
            var calBlock = new WavelengthCalibrationInfo(wavelength, reading);

            return _CalibrateWavelength.ExecuteAndWait(4000, out calValue, calBlock);
        }

        /// <summary>
        /// Completion of wavelength calibration returns the device's reply string; it waits 2000
        /// ms.
        /// </summary>
        public bool CompleteWavelengthCalibration(out string result)
        {
            return _SendWaveCalComplete.ExecuteAndWait(2000, out result);
        }

        public bool CompleteUpperCalibration(out string result)
        {
            return _SendUpperCalComplete.ExecuteAndWait(2000, out result);
        }

        /// <summary>
        /// Disposes only the underlying interface; the shared mutex and event subscriptions are
        /// left as they are.
        /// </summary>
        public void Dispose()
        {
            _deviceInterface.Dispose();
        }

        public bool PerformUnlock
        {
            get { return ((IOPMDeviceInterface)_deviceInterface).PerformUnlock; }
        }

        /// <summary>
        /// ORCA allows 100 stored wavelengths and every other type 10.
        /// </summary>
        public int MaxAllowableStoredWavelengths
        {
            get { return DeviceType == DeviceType.ORCA ? 100 : 10; }
        }

        #endregion

        #region - Private Functions -

        /// <summary>
        /// Sends the boot command without waiting for any reply.
        /// </summary>
        public void BootDevice()
        {
            _bootDevice.Execute();
        }

        /// <summary>
        /// Sends the string unchanged as an ad-hoc command without waiting for any reply.
        /// </summary>
        public void SendCommand(string command)
        {
            _AdHocCommand.Execute(command);
        }

        /// <summary>
        /// Calibration values get a 5000 ms wait, longer than the other property reads here.
        /// </summary>
        public bool GetCalibrationValues(out CalibrationValues values)
        {
            return _CalibrationValues.GetValue(5000, out values);
        }

        public bool GetDevicePowerLevel(out int level)
        {
            return _DevicePowerLevel.GetValue(WaitTimeOut.Default, out level);
        }

        /// <summary>
        /// Returns the property's SetValue result using the default wait.
        /// </summary>
        public bool SetDevicePowerLevel(int level)
        {
            return _DevicePowerLevel.SetValue(WaitTimeOut.Default, level);
        }

        #endregion

        #region - Static Utility functions -
        /// <summary>
        /// Builds a date from serial bytes 1, 2 and 3 as years after 2000, month and day.
        /// Out-of-range values or a short or null array are caught, logged and reported as
        /// DateTime.MinValue.
        /// </summary>
        public static DateTime GetDateTimeFromSerialNumber(byte[] serialNumber)
        {
            try
            {
                return new DateTime(serialNumber[1] + 2000, serialNumber[2], serialNumber[3]);
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to convert serial number to datetime", ex);
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Loads the firmware catalog on each access and picks the image for the current device
        /// type; types not listed return 0.0.0.0. For MP_60 and MP_80 the choice also depends on
        /// HardwareVersion. Hardware 1 gets the 114 image only when both the installed firmware is
        /// no newer than that image and the serial date is before a fixed cutoff; hardware 2 gets
        /// the V2 image.
        /// </summary>
        public Version LatestFirmwareVersion
        {
            get
            {
                Version returnValue = new Version(0, 0, 0, 0);

                OPMFirmware.Load();
                switch (DeviceType)
                {
                    case DeviceType.Baracuda:
                    case DeviceType.BaracudaHP:
                        returnValue = OPMFirmware.Cuda1Firmware.Version;
                        break;
                    case DeviceType.HP3_60:
                    case DeviceType.HP3_80:
                        returnValue = OPMFirmware.Cuda2Firmware.Version;
                        break;
                    case DeviceType.MP_60:
                    case DeviceType.MP_80:
                        if (HardwareVersion == 1)
                        {
                            DateTime serialDate = GetDateTimeFromSerialNumber(SerialNumber);
                            if (FirmwareVersion <= OPMFirmware.MinnowFirmware114.Version && serialDate < new DateTime(2011, 10, 17))
                                returnValue = OPMFirmware.MinnowFirmware114.Version;
                            else
                                returnValue = OPMFirmware.MinnowFirmware.Version;
                        }
                        else if (HardwareVersion == 2)
                            returnValue = OPMFirmware.V2MinnowFirmware.Version;
                        break;
                    case DeviceType.Remora:
                    case DeviceType.RemoraHP:
                        returnValue = OPMFirmware.RemoraFirmware.Version;
                        break;
                    case DeviceType.VP_60:
                    case DeviceType.VP_80:
                        returnValue = OPMFirmware.GobyFirmware.Version;
                        break;
                    case DeviceType.PowerChek:
                        returnValue = OPMFirmware.PowerChekFirmware.Version;
                        break;
                }
                return returnValue;
            }
        }

        /// <summary>
        /// The type initializer opens the system-wide mutex named "USBPOWERMETER", or creates it
        /// un-owned if it does not yet exist, so every process using this type shares one named
        /// handle.
        /// </summary>
        static OPMDeviceHost()
        {
            try
            {
                _AlreadyRunningMutex = Mutex.OpenExisting("USBPOWERMETER");
            }
            catch (System.Threading.WaitHandleCannotBeOpenedException)
            {
                // only a GUI application needs to be concerned with mutex, instantiate a new one
                _AlreadyRunningMutex = new Mutex(false, "USBPOWERMETER");  
            }

        }

        /// <summary>
        /// Exposes the interface inside the assembly.
        /// </summary>
        internal IDeviceInterface DeviceInterface { get { return _deviceInterface; } }

        /// <summary>
        /// 0 until GetSerialNumber classifies a serial of seven or more bytes as 1 or 2.
        /// </summary>
        public int HardwareVersion
        {
            get;
            private set;
        }

        /// <summary>
        /// A serial counts as V2 only if it has at least seven bytes, byte 1 equals 0x1E, bytes 2
        /// and 3 are each 1 to 9, and bytes 5 and 6 are each between 0x41 and 0x7A, the ASCII range
        /// 'A' to 'z'. Byte 4 and any bytes past 6 are not checked.
        /// </summary>
        public static bool IsV2SerialNumber(byte[] serNo)
        {
            if (serNo.Length < 7)
                return false;

            // byte 1 must be 0x1E
            if (serNo[1] != 0x1E)
                return false;

            // bytes 2 and 3 must be in the range 1 to 9
            if ((0x00 >= serNo[2]) || (serNo[2] >= 10))
                return false;
            if ((0x00 >= serNo[3]) || (serNo[3] >= 10))
                return false;

            // bytes 5 and 6 must be in the range 0x41 <= x <= 0x7a
            if ((0x41 > serNo[5]) || (serNo[5] > 0x7a))
                return false;
            if ((0x41 > serNo[6]) || (serNo[6] > 0x7a))
                return false;

            return true;
        }

        /// <summary>
        /// Set only when GetSerialNumber recognizes a V2 serial; otherwise it stays null.
        /// </summary>
        public string V2SerialNumber { get; private set; }

        /// <summary>
        /// Formats a V2 serial as two characters from bytes 5 and 6, a dash, and then bytes 2, 3
        /// and 4 each reduced by one in invariant decimal. Example: bytes 5 and 6 of 0x41 and 0x42
        /// with bytes 2, 3 and 4 of 3, 5 and 8 give "AB-247".
        /// </summary>
        private static string GetV2SerialNumber(byte[] serNo)
        {
            StringBuilder result = new StringBuilder(7);

            result.Append((char)serNo[5]);
            result.Append((char)serNo[6]);
            result.Append('-');
            result.Append((serNo[2] - 1).ToInvariantString());
            result.Append((serNo[3] - 1).ToInvariantString());
            result.Append((serNo[4] - 1).ToInvariantString());

            return result.ToString();
        }

        /// <summary>
        /// Sends the boot command only on hardware 2; for other hardware versions nothing is sent.
        /// </summary>
        public void BootIntoV2FwUpdateMode()
        {
            if(HardwareVersion == 2)
                _bootIntoV2FwUpdateMode.Execute();
        }
        #endregion
    }
}
