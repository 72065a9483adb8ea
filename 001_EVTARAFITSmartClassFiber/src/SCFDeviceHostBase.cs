/*
 * Wraps one smart-fiber device connection and exposes typed device members, string-command
 * helpers, unlocking, chunked payload upload, firmware flashing and factory reset on top of it.
 * The constructor builds every property, command, function and event on the same device interface
 * and the same abort handle, so a disposed message stream aborts any wait in progress. Unlocking
 * is driven by events: the state, challenge and response handlers update IsUnlocked or answer the
 * challenge while TryUnlock waits on handles. UpdateFirmware and FactoryReset both rely on
 * TryUnlock or the string synchronizer first and then on UploadPayload. Long device operations are
 * bracketed by PauseHeartbeat and ResumeHeartbeat.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.ObjectProxies;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.DotNetCommons.Threading;
using EVTARA.FIT.Devices;
using EVTARA.FIT.Logging;
using EVTARA.FIT.SmartClassFiber.Firmware;
using EVTARA.FIT.USBPowerMeter;

#endregion

namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// Base host for a device interface; it also raises Disposed when the underlying interface
    /// reports a disconnect.
    /// </summary>
    public class SCFDeviceHostBase : DeviceHostBase, IDisposable
    {
        #region Constants and Static Members

        protected static readonly ILogger Logger = LoggingService.GetLogger(typeof(SCFDeviceHostBase));

        /// <summary>
        /// Wait times handed to property reads, unlock waits, payload transfers and upload
        /// requests; the unlock value is passed straight to WaitHandle.WaitOne, so it counts
        /// milliseconds.
        /// </summary>
        protected const int DEFAULT_TIMEOUT = 500;
        protected const int DEFAULT_UNLOCK_TIMEOUT = 1000;
        protected const int DEFAULT_PAYLOAD_TIMEOUT = 20000;
        protected const int DEFAULT_UPLOAD_REQUEST_TIMEOUT = 15000;

        #endregion

        #region Member Variables

        /// <summary>
        /// Registered with the UnlockChallenge event in the constructor, so every challenge message
        /// sets it; TryUnlock resets it before each Unlock request.
        /// </summary>
        protected ManualResetEvent _UnlockChallengeWaitHandle = new ManualResetEvent(false);
        protected ReadOnlyDeviceProperty<string> _HardwareAssembly;
        /// <summary>
        /// Counts failed hardware-assembly reads; once it reaches 1, GetHardwareAssembly stops
        /// asking the device.
        /// </summary>
        protected int _HardwareAssemblyTimeouts;
        protected ReadOnlyDeviceProperty<string> _HardwareVersion;
        protected int _HardwareVersionTimeouts;
        protected ReadOnlyDeviceProperty<Version> _FirmwareVersion;
        protected DeviceCommand<string> _AdHocCommand;
        protected ReadOnlyDeviceProperty<string> _Model;
        protected ReadOnlyDeviceProperty<string> _SerialNumber;
        protected DeviceCommand _Status;
        protected ReadOnlyDeviceProperty<string> _Label;
        /// <summary>
        /// Left at DateTime.MinValue until a label has been parsed successfully; MinValue is the
        /// "not yet parsed" marker.
        /// </summary>
        private DateTime _ManufacturingDate;
        protected ReadOnlyDeviceProperty<int> _DeviceTime;
        protected EchoCommand _echoCommand;
        private ReadOnlyDeviceProperty<USBSpeed> _Speed;

        // for Unlock functionality
        protected DeviceCommand _UnlockRequest;
        protected DeviceFunction<bool, uint> _UnlockFunction;
        protected DeviceEvent<bool> _UnlockStateEvent;
        protected DeviceEvent<bool> _UnlockResponseEvent;
        protected DeviceEvent<int> _UnlockChallengeEvent;
        /// <summary>
        /// Set only through IsUnlocked, which the UnlockState and UnlockResponse handlers write.
        /// </summary>
        protected bool _isUnlocked;

        // File Upload
        protected DeviceFunction<UploadInfo> _FlashFirmware;
        protected DeviceFunction<UploadInfo, byte[]> _UploadPayload;
        protected DeviceFunction<UploadInfo, UploadRequestInfo> _UploadRequest;

        // device reset
        protected DeviceCommand _Reset;
        protected DeviceCommand<string> _ResetUSB;
        protected DeviceProperty<bool> _AdvancedFocus;

        protected IThreadMarshaller _threadMarshaller;
        protected InterfaceMessageSynchronizer _synchronizer;
        protected SCFStringMsgSynchronizer _stringMsgSynchronizer;
        protected SCFDeviceType _deviceType;
        protected DeviceFamily _deviceFamily;
        protected SCFDeviceInterfaceBase _scfDevInterface;
        protected string _productCode;
        private bool _isNotResponding;

        #endregion

        #region Constructors

        /// <summary>
        /// Order matters here: the synchronizers and the abort handle are wired before any member
        /// is created, and each member gets the same abort handle so they all stop waiting
        /// together.
        /// </summary>
        public SCFDeviceHostBase(SCFDeviceInterfaceBase deviceInterface)
            : base(deviceInterface)
        {
            _scfDevInterface = deviceInterface;
            _threadMarshaller = ThreadMarshallerService.GetThreadMarshaller();
            deviceInterface.InputProcException += devInterface_ExceptionThrown;
            deviceInterface.OutputProcException += devInterface_ExceptionThrown;
            // A disposed message stream sets the shared abort handle, releasing every member and
            // the string synchronizer that may be blocked on a reply.
            deviceInterface.MsgStream.Disposed += (o, e) => 
            { _abortAllWaitingHandle.Set(); };
            _synchronizer = deviceInterface.Synchronizer;
            _stringMsgSynchronizer = deviceInterface.StringMsgSynchronizer;
            _stringMsgSynchronizer.AbortAllWaitHandle = _abortAllWaitingHandle;
            _deviceType = deviceInterface.DeviceType;
            _deviceFamily = deviceInterface.DeviceFamily;

            // These values come from the interface at construction; each read-only property is
            // marked initialized only when its value is non-null, so a null value makes later
            // reads ask the device.
            string model = deviceInterface.Model;
            string serial = deviceInterface.SerialNumber;
            Version version = deviceInterface.FirmwareVersion;

            _Model = new ReadOnlyDeviceProperty<string>("Model",
                                                        "Model",
                                                        _deviceInterface,
                                                        model,
                                                        (model != null),
                                                        _abortAllWaitingHandle);

            _FirmwareVersion = new ReadOnlyDeviceProperty<Version>("FirmwareVersion",
                                                                   "FirmwareVersion",
                                                                   _deviceInterface, version,
                                                                   (version != null),
                                                                   _abortAllWaitingHandle);

            _SerialNumber = new ReadOnlyDeviceProperty<string>("SerialNumber",
                                                               "SerialNumber",
                                                               _deviceInterface,
                                                               serial,
                                                               (serial != null),
                                                               _abortAllWaitingHandle);

            _AdHocCommand = new DeviceCommand<string>("AdHocCommand",
                                                      _deviceInterface,
                                                      _abortAllWaitingHandle);

            _Label = new ReadOnlyDeviceProperty<string>("Label",
                                                        "Label",
                                                        _deviceInterface,
                                                        _abortAllWaitingHandle);

            // Seeded with an empty value but not marked initialized, so GetHardwareAssembly still
            // tries one device read.
            _HardwareAssembly = new ReadOnlyDeviceProperty<string>("HardwareAssembly",
                                                                   "HardwareAssembly",
                                                                   _deviceInterface,
                                                                   "",
                                                                   _abortAllWaitingHandle);
            _HardwareAssemblyTimeouts = 0;

            _HardwareVersion = new ReadOnlyDeviceProperty<string>("HardwareVersion",
                                                                  "HardwareVersion",
                                                                  _deviceInterface,
                                                                  "",
                                                                  _abortAllWaitingHandle);
            _HardwareVersionTimeouts = 0;

            _Status = new DeviceCommand("Status",
                                        _deviceInterface,
                                        _abortAllWaitingHandle);

            _DeviceTime = new ReadOnlyDeviceProperty<int>("DeviceTime",
                                                          "DeviceTime",
                                                          _deviceInterface,
                                                          _abortAllWaitingHandle);



            _echoCommand = new EchoCommand(_deviceInterface, _abortAllWaitingHandle);

            // Unlike the other members, Speed is built without the abort handle.
            _Speed = new ReadOnlyDeviceProperty<USBSpeed>("Speed",
                                                          "Speed",
                                                          _deviceInterface);


            // Only registered members are part of the host's member set; the Unlock command, Reset
            // and ResetUSB-less members are kept only as fields.
            RegisterMember(_Speed);
            RegisterMember(_DeviceTime);
            RegisterMember(_AdHocCommand);
            RegisterMember(_Model);
            RegisterMember(_SerialNumber);
            RegisterMember(_Label);
            RegisterMember(_HardwareAssembly);
            RegisterMember(_HardwareVersion);
            RegisterMember(_FirmwareVersion);
            RegisterMember(_Status);
            RegisterMember(_echoCommand);

            _UnlockRequest = new DeviceCommand("Unlock",
                                               _deviceInterface,
                                               _abortAllWaitingHandle);

            _UnlockFunction = new DeviceFunction<bool, uint>("UnlockResponse",
                                                             _deviceInterface,
                                                             _abortAllWaitingHandle);

            _UnlockChallengeEvent = new DeviceEvent<int>("UnlockChallenge");
            _UnlockStateEvent = new DeviceEvent<bool>("UnlockState");
            _UnlockResponseEvent = new DeviceEvent<bool>("UnlockResponse");

            RegisterMember(_UnlockFunction);
            RegisterMember(_UnlockResponseEvent);
            RegisterMember(_UnlockChallengeEvent);
            RegisterMember(_UnlockStateEvent);

            // The challenge event both sets _UnlockChallengeWaitHandle and triggers the automatic
            // challenge reply, so TryUnlock can wait for the reply path to start.
            _UnlockChallengeEvent.RegisterWaitHandle(_UnlockChallengeWaitHandle);
            _UnlockChallengeEvent.MessageReceived += unlockChallenge_MessageReceived;
            _UnlockStateEvent.MessageReceived += unlockStateEvent_MessageReceived;
            _UnlockResponseEvent.MessageReceived += unlockStateEvent_MessageReceived;

            _FlashFirmware = new DeviceFunction<UploadInfo>("FlashFirmware",
                                                            _deviceInterface,
                                                            _abortAllWaitingHandle);

            _UploadPayload = new DeviceFunction<UploadInfo, byte[]>("UploadPayload",
                                                                    _deviceInterface,
                                                                    _abortAllWaitingHandle);

            _UploadRequest = new DeviceFunction<UploadInfo, UploadRequestInfo>("UploadRequest",
                                                                               _deviceInterface,
                                                                               _abortAllWaitingHandle);

            _Reset = new DeviceCommand("Reset",
                                       _deviceInterface,
                                       _abortAllWaitingHandle);

            _ResetUSB = new DeviceCommand<string>("ResetUSB",
                                                  _deviceInterface,
                                                  _abortAllWaitingHandle);


            _AdvancedFocus = new DeviceProperty<bool>("AdvancedFocus",
                                                      "AdvancedFocus",
                                                      _deviceInterface,
                                                      _abortAllWaitingHandle);
            RegisterMember(_AdvancedFocus);
            RegisterMember(_ResetUSB);

            RegisterMember(_FlashFirmware);
            RegisterMember(_UploadPayload);
            RegisterMember(_UploadRequest);

            // Disconnection of the interface is what raises this host's Disposed event.
            deviceInterface.Disconnected += deviceInterface_Disconnected;
        }

        /// <summary>
        /// Runs on the message-processing thread for both input and output failures.
        /// </summary>
        private void devInterface_ExceptionThrown(object sender, ExceptionEventArgs args)
        {
            if (args.Handled)
                return;

            args.Handled = true; // prevent handling by multiple subscribers

            // The exception is rethrown inside a dispatcher callback, so it surfaces on the
            // marshaller's dispatcher thread wrapped in MessageProcThreadException instead of
            // stopping the message thread.
            _threadMarshaller.DispatcherBeginInvoke(
                new Action(() =>
                {
                    throw (new MessageProcThreadException(args.Exception));
                }));
        }

        #endregion

        #region Public Methods
        public void SendCommand(string command)
        {
            _AdHocCommand.Execute(command);
        }

        /// <summary>
        /// These helpers pass straight to the string-message synchronizer; a timeout of -1 is
        /// forwarded unchanged.
        /// </summary>
        public SCFCmdResponse SendAndReceive(string cmd, string arg, int timeout = -1)
        {
            return _stringMsgSynchronizer.SendAndReceive(cmd, arg, timeout);
        }

        public SCFCmdResponse SendAndReceive(string cmd, int timeout = -1)
        {
            return _stringMsgSynchronizer.SendAndReceive(cmd, timeout);
        }

        /// <summary>
        /// Sends sendCmd and collects receiveCmd replies until completionEcho comes back, as the
        /// synchronizer implements it.
        /// </summary>
        public SCFMultiPartResponse SendAndReceiveMultiPart(string sendCmd, string receiveCmd, string completionEcho, int timeout = -1)
        {
            return _stringMsgSynchronizer.SendAndReceiveMultiPart(sendCmd, receiveCmd, completionEcho, timeout);
        }

        public SCFCmdResponse Receive(string cmd, int timeout = -1)
        {
            return _stringMsgSynchronizer.Receive(cmd, timeout);
        }

        /// <summary>
        /// Returns the cached speed when one has arrived; otherwise it waits with the default
        /// timeout and returns whether the read succeeded.
        /// </summary>
        public bool GetSpeed(out USBSpeed speed)
        {
            if (_Speed.ValueInitialized)
            {
                speed = _Speed.Value;
                return true;
            }
            else
                return _Speed.GetValue(WaitTimeOut.Default, out speed);
        }

        /// <summary>
        /// Makes at most one device read per host: after a first timeout, later calls return the
        /// stored value without waiting again.
        /// </summary>
        public string GetHardwareAssembly()
        {
            if (!_HardwareAssembly.ValueInitialized && _HardwareAssemblyTimeouts < 1)
            {
                string hwAssembly;
                bool readAssyResult = _HardwareAssembly.GetValue(DEFAULT_TIMEOUT, out hwAssembly);
                if (readAssyResult == false)
                    _HardwareAssemblyTimeouts++;
            }
            // Returns Value even when the read failed, which then is the initial value given in
            // the constructor.
            return _HardwareAssembly.Value;
        }

        public string GetHardwareVersion()
        {
            if (!_HardwareVersion.ValueInitialized && _HardwareVersionTimeouts < 1)
            {
                string hwVer;
                bool readVerResult = _HardwareVersion.GetValue(DEFAULT_TIMEOUT, out hwVer);
                if (readVerResult == false)
                    _HardwareVersionTimeouts++;
            }
            return _HardwareVersion.Value;
        }

        public Version FirmwareVersion
        {
            get { return _scfDevInterface.FirmwareVersion; }
        }

        public string Model
        {
            get { return _scfDevInterface.Model; }
        }

        /// <summary>
        /// A cached label is returned at once with true; otherwise the device is asked and the
        /// result of that wait is returned.
        /// </summary>
        public bool GetLabel(out string label, int timeout = DEFAULT_TIMEOUT)
        {
            if (_Label.ValueInitialized)
            {
                label = _Label.Value;
                return true;
            }
            else
                return _Label.GetValue(timeout, out label);
        }

        /// <summary>
        /// Falls back to "Unknown" when the label cannot be read within the default timeout.
        /// </summary>
        public string Label
        {
            get
            {
                string label;
                if (!GetLabel(out label))
                    label = "Unknown";

                return label;
            }
        }

        /// <summary>
        /// Derives a date from the first five label characters: a month letter, two day digits, two
        /// year digits.
        /// </summary>
        public DateTime ManufacturingDate
        {
            get
            {
                // Parsing is retried on every access until it succeeds, because a failure leaves
                // the field at MinValue.
                if (_ManufacturingDate == DateTime.MinValue)
                {
                    string label;

                    // The out label is taken from the read even when it timed out, so the null
                    // check below guards that case.
                    if (!_Label.ValueInitialized)
                        _Label.GetValue(DEFAULT_TIMEOUT, out label);
                    else
                        label = _Label.Value;

                    if (label != null)
                    {
                        try
                        {
                            // Example: label "C1424..." gives year 2000+24 = 2024, month 'C'-'A'+1
                            // = 3 and day 14. TryParseInt is given 0 for the year and 1 for the
                            // day.
                            _ManufacturingDate = new DateTime(
                                2000 + label.Substring(3, 2).TryParseInt(0),
                                (label.Substring(0, 1).ToCharArray()[0] - 'A') + 1,
                                label.Substring(1, 2).TryParseInt(1));
                        }
                        catch (Exception ex)
                        {
                            // A label shorter than five characters, or a month or day out of
                            // range, throws here; it is only logged, and the date stays MinValue.
                            Logger.Error(ex.Message);
                        }
                    }
                }
                return _ManufacturingDate;
            }
        }

        public bool GetDeviceTime(out int time)
        {
            return _DeviceTime.GetValue(DEFAULT_TIMEOUT, out time);
        }

        public string SerialNumber
        {
            get
            {
                return _scfDevInterface.SerialNumber;
            }
        }

        public void Status()
        {
            _Status.Execute();
        }

        public bool IsConnected
        {
            get { return _deviceInterface.IsConnected; }
        }

        public void Connect()
        {
            if (!_deviceInterface.IsConnected)
            {
                Logger.Debug("Connecting...");
                _deviceInterface.Connect();

                if (_deviceInterface.IsConnected)
                    Logger.Debug("Connection successful");
                else
                    Logger.Warn("Failed to connect the device interface");
            }
            else
            {
                Logger.Trace("Already connected");
            }
        }

        public void Disconnect()
        {
            if (_deviceInterface.IsConnected)
            {
                Logger.Debug("Disconnecting...");
                _deviceInterface.Disconnect();

                if (!_deviceInterface.IsConnected)
                    Logger.Debug("Disconnection successful");
                else
                    Logger.Warn("Failed to disconnect the device interface");
            }
            else
            {
                Logger.Trace("Already disconnected");
            }
        }

        public Object ConnectionPathID
        {
            get { return _deviceInterface.ConnectionPathID; }
        }

        public ConnectionType ConnectionType
        {
            get { return _scfDevInterface.ConnectionType; }
        }

        public void ShowDiagnostics(bool on)
        {
            _scfDevInterface.ShowDiagWindow(on);
        }

        /// <summary>
        /// Set to true by ResetUSB; nothing in this class sets it back.
        /// </summary>
        public bool ResettingUSB
        {
            get;
            private set;
        }

        /// <summary>
        /// Setting true also sets the process environment variable p5kForceFS to "true"; setting
        /// false only clears the field and leaves the variable as it is.
        /// </summary>
        public bool IsNotResponding
        {
            get { return _isNotResponding; }
            set
            {
                _isNotResponding = value;

                if (value == true)
                {
                    System.Environment.SetEnvironmentVariable("p5kForceFS", "true");
                }
            }
        }

        /// <summary>
        /// The getter returns whatever GetValue wrote to the out value and ignores whether the read
        /// timed out.
        /// </summary>
        public bool AdvancedFocus
        {
            get
            {
                bool advFocus;
                _AdvancedFocus.GetValue(DEFAULT_TIMEOUT, out advFocus);
                return advFocus;
            }
            set
            {
                _AdvancedFocus.SetValue(DEFAULT_TIMEOUT, value);
            }
        }

        /// <summary>
        /// The overload with a timeout reports the command result; the other one does not wait on
        /// the result.
        /// </summary>
        public bool Echo(String echo, int timeoutMS)
        {
            return _echoCommand.Execute(echo, timeoutMS);
        }

        public void Echo(String echo)
        {
            _echoCommand.Execute(echo);
        }

        public SCFDeviceType DeviceType
        {
            get { return _deviceType; }
        }

        public DeviceFamily DeviceFamily
        {
            get { return _deviceFamily; }
        }

        /// <summary>
        /// Computed lazily from the label and cached: null until the label is known, then either
        /// the code or an empty string for good.
        /// </summary>
        public string ProductCode
        {
            get
            {
                if (_productCode == null)
                {
                    if (_Label.ValueInitialized)
                    {
                        // Takes the first run of word characters between two hyphens. Example:
                        // label "A0124-PX12-77" matches "-PX12-", giving "PX12".
                        Match m = Regex.Match(_Label.Value, "-[\\w\\d]+-");
                        if (m.Success && m.Value.Length > 2)
                        {
                            _productCode = m.Value.Substring(1, m.Value.Length - 2);
                        }
                        else
                        {
                            // A label with no such part caches an empty string, so the regex is
                            // not run again.
                            _productCode = "";
                        }
                    }
                }
                return _productCode;
            }
        }

        public bool IsUnlocked
        {
            get
            {
                return _isUnlocked;
            }
            set
            {
                // only notify on change rather than pure event host
                if (_isUnlocked != value)
                {
                    _isUnlocked = value;
                    NotifyPropertyChanged("IsUnlocked");
                }
            }
        }

        /// <summary>
        /// Makes up to three attempts and reports success only through IsUnlocked, which the event
        /// handlers set.
        /// </summary>
        public bool TryUnlock()
        {
            Logger.Debug("");
            for (int trycount = 0; trycount < 3; trycount++)
            {
                // The serial number is read first because getChallengeResponse needs it when the
                // device sends a challenge.
                if (_SerialNumber.Value == null)
                {
                    string ser;
                    _SerialNumber.GetValue(WaitTimeOut.Default, out ser);
                }

                // A fresh handle per attempt is signalled by the next UnlockState message, which
                // is the device's answer to the Unlock command, and by the UnlockResponse message
                // that answers the challenge response.
                var handle = new ManualResetEvent(false);
                _UnlockStateEvent.RegisterWaitHandle(handle);
                _UnlockResponseEvent.RegisterWaitHandle(handle);
                // Cleared before the request so a challenge from an earlier attempt cannot satisfy
                // this attempt's wait.
                _UnlockChallengeWaitHandle.Reset();

                _UnlockRequest.Execute();

                // A state reply of "locked" means a challenge follows; the handler answers it,
                // then the code waits up to 10 s for the challenge and one more unlock timeout for
                // the UnlockResponse message.
                if (handle.WaitOne(DEFAULT_UNLOCK_TIMEOUT))
                {
                    if (!IsUnlocked)
                    {
                        // Reset first so the state message that just set the handle does not end
                        // the wait for the response.
                        handle.Reset();
                        _UnlockChallengeWaitHandle.WaitOne(10000);
                        handle.WaitOne(DEFAULT_UNLOCK_TIMEOUT);
                    }
                }
                // The handle is unregistered from both events before it is closed, so no later
                // message signals a closed handle.
                _UnlockStateEvent.UnregisterWaitHandle(handle);
                _UnlockResponseEvent.UnregisterWaitHandle(handle);
                handle.Close();

                // Sometimes we get responses even when we aren't waiting
                // use this flag to determine it was locked which will be right in the challenge case
                if (IsUnlocked)
                {
                    // Success ends the loop early; otherwise a 20 ms pause separates attempts.
                    break;
                }
                Thread.Sleep(20);
            }
            Logger.Debug(IsUnlocked ? "Successfully unlocked." : "Failed to unlock device!");
            return IsUnlocked;
        }

        /// <summary>
        /// Shared by the UnlockState and UnlockResponse events; each message overwrites IsUnlocked
        /// with the device's flag.
        /// </summary>
        private void unlockStateEvent_MessageReceived(bool obj)
        {
            IsUnlocked = obj;
        }

        /// <summary>
        /// Computes the response from the challenge and sends it as UnlockResponse at once, without
        /// waiting for a reply here.
        /// </summary>
        private void unlockChallenge_MessageReceived(int obj)
        {
            uint response = (uint)getChallengeResponse(obj);
            _UnlockFunction.Execute(response);
        }

        /// <summary>
        /// Mixes a fixed key with the serial number, rotates its two 16-bit halves by amounts taken
        /// from the challenge, then XORs the result into the challenge.
        /// </summary>
        private int getChallengeResponse(int challenge)
        {
            int key = 0x5553444A;
            string serNumDevice = _SerialNumber.Value.ToString();

            // The serial number after its first two characters is parsed as hexadecimal; int.Parse
            // throws when that text is not hexadecimal or does not fit in 32 bits.
            key ^= int.Parse(serNumDevice.Substring(2), System.Globalization.NumberStyles.HexNumber);
            int keyMod1 = challenge & 0xff;
            int keyShifted1 = key & 0xffff;
            // Rotates the low half right by the challenge's low byte mod 16. Example: low byte
            // 0x13 = 19 gives 19 % 16 = 3, a right rotation by 3 within 16 bits. With a count of 0
            // the left shift by 16 is masked away, so the half is unchanged.
            int keyRes1 = ((keyShifted1 >> (keyMod1 % 16)) | (keyShifted1 << (16 - (keyMod1 % 16)))) & 0xffff;

            // The high half uses the challenge's top byte mod 16 and is rotated left.
            int keyMod2 = (challenge >> 24) & 0xff;
            int keyShifted2 = (key >> 16) & 0xffff;
            // The rotated high half goes back into bits 16 to 31 and the rotated low half into
            // bits 0 to 15.
            key = ((((keyShifted2 << (keyMod2 % 16)) | (keyShifted2 >> (16 - (keyMod2 % 16)))) & 0xffff) << 16) | keyRes1;
            int keyChallenge = challenge ^ key;
            return keyChallenge;
        }

        /// <summary>
        /// The device must be unlocked first. The image is then uploaded with three attempts and
        /// flashed with a 60 s wait. A FlashStatus of -1, 0 or 1 maps to CorruptFlash,
        /// InvalidFirmware or FirmwareSuccess. Any other value, or no status at all, leaves
        /// UploadFailed, and any exception reports FirmwareNotFound.
        /// </summary>
        protected FirmwareResult UpdateFirmware(byte[] firmware)
        {
            // A null image returns before any unlock or traffic.
            if (firmware == null)
                return FirmwareResult.FirmwareNotFound;

            FirmwareResult result = FirmwareResult.UploadFailed;

            try
            {
                if (TryUnlock())
                {
                    int size = firmware.Length;
                    int checksum = 0;
                    for (int i = 0; i < size; i++)
                    {
                        checksum += firmware[i];
                    }

                    SmartFiberFile file = new SmartFiberFile();
                    file.Data = firmware;
                    file.Name = "Hex File";

                    if (UploadPayload(file, 3))
                    {
                        // The heartbeat on each binary stream is paused for the 60 s flash wait
                        // and resumed after it.
                        PauseHeartbeat();
                        UploadInfo info = null;
                        var flashsuccess = _FlashFirmware.ExecuteAndWait(60 * 1000, out info);
                        ResumeHeartbeat();

                        // When no UploadInfo arrives, or its FlashStatus is another value, the
                        // result stays UploadFailed.
                        if (info != null)
                            switch (info.FlashStatus)
                            {
                                case -1:
                                    result = FirmwareResult.CorruptFlash;
                                    Logger.Error("Firmware update failed during flashing. Flash corrupted! Reflash ASAP!");
                                    break;
                                case 0:
                                    result = FirmwareResult.InvalidFirmware;
                                    Logger.Error("Firmware update failed during Intel Hexfile Parsing.");
                                    break;
                                case 1:
                                    result = FirmwareResult.FirmwareSuccess;
                                    Logger.Debug("Firmware update successful!");
                                    break;
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                result = FirmwareResult.FirmwareNotFound;
                Logger.Error("Fatal error during firmware upload.", ex);
            }

            return result;
        }

        /// <summary>
        /// Makes up to retryCount full uploads with 3 s between tries; a count of 0 returns false
        /// without sending.
        /// </summary>
        protected bool UploadPayload(SmartFiberFile file, uint retryCount)
        {
            bool result = false;
            for (int i = 0; i < retryCount; i++)
            {
                result = UploadPayload(file);
                if (result)
                    break;

                // A lost connection ends the retries at once, since a new attempt could not reach
                // the device.
                if (!IsConnected)
                    return false;

                Thread.Sleep(3000);
            }
            return result;
        }

        /// <summary>
        /// Size of each upload chunk in bytes, chosen from the connection and USB speed.
        /// </summary>
        protected int PayloadBlockSize
        {
            get
            {
                USBSpeed speed = USBSpeed.FS;
                GetSpeed(out speed);
                // 0x100001 is 1,048,577 bytes, used for high-speed USB and any connection matching
                // none of the branches; 0x40001 is 262,145 bytes.
                int pSize = 0x100001;

                // The branches are checked in order, so USB at full speed wins first; a USB link
                // at high speed that also has the Bluetooth flag still gets the smaller size.
                if (ConnectionType.HasFlag(ConnectionType.USB) && speed == USBSpeed.FS)
                {
                    pSize = 0x40001;
                }
                else if (ConnectionType.HasFlag(ConnectionType.Bluetooth))
                {
                    pSize = 0x40001;
                }
                else if (ConnectionType.HasFlag(ConnectionType.LAN))
                {
                    switch (DeviceFamily)
                    {
                        case DeviceFamily.pStyle3:
                        case DeviceFamily.pStyle4:
                            pSize = 0x40001;
                            break;
                        default:
                            pSize = 0x40001;
                            break;
                    }
                }

                return pSize;
            }
        }

        /// <summary>
        /// Sends the file as a sequence of upload requests, each followed by one block, and checks
        /// the totals at the end.
        /// </summary>
        public bool UploadPayload(SmartFiberFile file)
        {
            try
            {
                PauseHeartbeat();
                UploadInfo uploadResponse = null;
                bool success = true;
                int length = 0;
                int payloadSize = 0;
                int size = file.Data.Length;
                int checksum = 0;

                // The local checksum is a plain int sum of all bytes and is later compared with
                // the sum of the per-block checksums the device returns.
                for (int i = 0; i < file.Data.Length; i++)
                {
                    checksum += file.Data[i];
                }

                int payloadChecksum = 0;
                byte[] payload = null;

                // Read once, so every block but the last has this size.
                int blockSize = PayloadBlockSize;

                // Example: 600,000 bytes with blocks of 262,145 give blocks of 262,145, 262,145
                // and 75,710 at offsets 0, 262,145 and 524,290. Empty data skips the loop, leaves
                // uploadResponse null and so returns false.
                while (size > 0)
                {
                    if (size > blockSize)
                        payloadSize = blockSize;
                    else
                        payloadSize = size;

                    // The buffer is reused while the block size stays the same and is reallocated
                    // only for a shorter last block.
                    if (payload == null || payload.Length != payloadSize)
                        payload = new byte[payloadSize];

                    size -= payloadSize;

                    // Copies the bytes starting at the running offset, before that offset moves
                    // past this block.
                    Array.Copy(file.Data, length, payload, 0, payloadSize);

                    //---SEND UPLOAD REQUEST---//

                    bool requestsuccess = _UploadRequest.ExecuteAndWait(DEFAULT_UPLOAD_REQUEST_TIMEOUT, out uploadResponse, new UploadRequestInfo(payloadSize, length));

                    // The offset advances even when the request fails, but any failure below
                    // breaks out of the loop.
                    length += payloadSize;

                    //---END UPLOAD REQUEST---//

                    if (uploadResponse != null && uploadResponse.UploadStatus == (int)UploadInfo.UploadStatusType.COMPLETED_OK)
                    {
                        //---SEND UPLOADED PAYLOAD---//

                        success = _UploadPayload.ExecuteAndWait(DEFAULT_PAYLOAD_TIMEOUT, out uploadResponse, payload);

                        if (!success)
                        {
                            Logger.Error("Failed to send file {0}, Upload Status = {1}", file.ToString(), (uploadResponse != null ? uploadResponse.ToString() : "Timed Out - No Response"));
                            success = false;
                            break;
                        }

                        //---END SEND UPLOADED PAYLOAD---//
                        if (uploadResponse != null && uploadResponse.UploadStatus != (int)UploadInfo.UploadStatusType.COMPLETED_OK)
                        {
                            Logger.Error("Failed to send file {0}, Upload Status = {1}", file.ToString(), (uploadResponse != null ? uploadResponse.ToString() : "Upload Info either not recieved or Status != 1"));
                            success = false;
                            break;
                        }

                        // Accumulates the device-reported checksum of each accepted block for the
                        // final comparison.
                        payloadChecksum += uploadResponse.UploadChecksum;

                        //---SLEEP ON NON-USB SEND---//
                        if (!ConnectionType.HasFlag(ConnectionType.USB))
                        {
                            // Non-USB links pause 200 ms after each accepted block.
                            Thread.Sleep(200);
                        } //---END SLEEP ON NON-USB SEND---//
                    }
                    else
                    {
                        Logger.Error("Upload Request Failed {0}, Upload Status = {1}", file.ToString(), (uploadResponse != null ? uploadResponse.ToString() : "Upload Info either not recieved or Status != 1"));
                        success = false;
                        break;
                    }
                }

                //---VERIFY WHOLE PAYLOAD SENT ACCURATELY---//
                if (success)
                {
                    // The final check compares the last response's UploadSize with the last
                    // block's size, not the whole file size, and requires the summed block
                    // checksums to match the local sum.
                    success = (uploadResponse != null &&
                               uploadResponse.UploadSize == payloadSize &&
                               payloadChecksum == checksum);
                } //---END VERIFY WHOLE PAYLOAD SENT ACCURATELY---//

                return success;
            }
            finally
            {
                // The heartbeat is resumed even when an exception leaves the upload.
                ResumeHeartbeat();
            }
        }

        public virtual void Reset()
        {
            _Reset.Execute();
        }

        /// <summary>
        /// Marks the host as resetting before the command goes out.
        /// </summary>
        public void ResetUSB(string param)
        {
            ResettingUSB = true;
            _ResetUSB.Execute(param);
        }

        /// <summary>
        /// Runs the factory-reset exchange as string commands: compatibility check, counter read,
        /// progress flag, upload and reimage of each image, finalize, then counter write.
        /// </summary>
        public FactoryResetResult FactoryReset(ISCFFactoryResetPackage package, Action<int> progressCallBack)
        {
            SCFCmdResponse response = null;
            // A timeout, a command error or a reply that does not parse to a positive number
            // aborts before anything is changed.
            response = _stringMsgSynchronizer.SendAndReceive("FR HWCOMPAT", DEFAULT_UNLOCK_TIMEOUT);
            if (response.TimedOut || response.CmdError || response.Response.TryParseInt(0) <= 0)
            {
                Logger.Warn("Failed to get hardware compatibility version from device. Aborting factory reset.");
                return FactoryResetResult.Error;
            }

            // The package must declare at least the device's compatibility version. Example:
            // device reply 3 with a package version of 2 returns IncompatibleHardware.
            if (package.HWCompatVersion < response.Response.TryParseInt(0))
            {
                return FactoryResetResult.IncompatibleHardware;
            }

            // The current reset counter is kept so it can be written back incremented after a
            // successful finalize.
            response = _stringMsgSynchronizer.SendAndReceive("FR COUNT", DEFAULT_UNLOCK_TIMEOUT);
            int resetCounter = response.Response.TryParseInt(0);

            // PROGRESS 1 is sent before the first image; the battery-failure paths send PROGRESS
            // 0.
            _stringMsgSynchronizer.SendAndReceive("FR PROGRESS", "1", DEFAULT_UNLOCK_TIMEOUT);

            int progress = 0;

            for (int i = 0; i < package.ImageInfos.Count; i++)
            {
                Logger.Debug("Uploading chunk {0} of {1}...", i + 1, package.ImageInfos.Count);

                FactoryResetImageInfo info = package.ImageInfos[i];
                byte[] image = package.GetImage(i);
                // The checksum check waits ten unlock timeouts, 1000 + 9000 = 10,000 ms.
                response = _stringMsgSynchronizer.SendAndReceive("FR CHECKSUM", info.Checksum, DEFAULT_UNLOCK_TIMEOUT + (DEFAULT_UNLOCK_TIMEOUT * 9));

                // The replies "-3" and "-4" map to the two battery results, "0" allows the upload,
                // and any other reply is an error.
                if (response.Response == "-3")
                {
                    _stringMsgSynchronizer.SendAndReceive("FR PROGRESS", "0", DEFAULT_UNLOCK_TIMEOUT);
                    return FactoryResetResult.BadBatteryHealth;
                }
                else if (response.Response == "-4")
                {
                    _stringMsgSynchronizer.SendAndReceive("FR PROGRESS", "0", DEFAULT_UNLOCK_TIMEOUT);
                    return FactoryResetResult.BadBatteryLevel;
                }
                else if (response.Response == "0")
                {
                    // Each image gets two upload attempts through the retrying overload.
                    if (!UploadPayload(new SmartFiberFile("FR Image", image), 2))
                        return FactoryResetResult.Error;
                }
                else
                {
                    return FactoryResetResult.Error;
                }

                // The callback runs twice per image, after upload and after reimage, so a package
                // of N images counts up to 2N.
                progressCallBack(++progress);

                // The heartbeat is paused through the reimage wait, as it is through the finalize
                // wait below.
                PauseHeartbeat();

                Logger.Debug("Reimaging chunk {0} of {1}...", i + 1, package.ImageInfos.Count);
                // Reimaging waits 180 unlock timeouts, 180,000 ms, and sends the image offset as
                // invariant-culture text.
                response = _stringMsgSynchronizer.SendAndReceive("FR REIMAGE", info.Offset.ToInvariantString(), DEFAULT_UNLOCK_TIMEOUT * 180);
                ResumeHeartbeat();
                
                if (response.Response != "0")
                    return FactoryResetResult.Error;

                progressCallBack(++progress);
            }

            PauseHeartbeat();
            response = _stringMsgSynchronizer.SendAndReceive("FR FINALIZE", DEFAULT_UNLOCK_TIMEOUT * 180);
            ResumeHeartbeat();
            if (response.Response != "0")
                return FactoryResetResult.Error;

            // The counter write uses a timeout of 0, and its reply is not checked before Success
            // is returned.
            response = _stringMsgSynchronizer.SendAndReceive("FR COUNT", (resetCounter + 1).ToInvariantString(), 0);
            return FactoryResetResult.Success;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Disposes only the device interface; the Disposed event is raised from its Disconnected
        /// notification instead.
        /// </summary>
        public virtual void Dispose()
        {
            if (_deviceInterface != null)
                _deviceInterface.Dispose();
        }

        internal void Detach()
        {
            DetatchDeviceInterface();
        }

        public event EventHandler Disposed;

        /// <summary>
        /// Raised only if someone has subscribed; the sender is this host, not the interface.
        /// </summary>
        private void deviceInterface_Disconnected(object sender, EventArgs e)
        {
            if (Disposed != null)
                Disposed(this, EventArgs.Empty);
        }

        #endregion

        /// <summary>
        /// Sets the pause flag on each binary stream that GetBinaryMsgStreams finds; string-only
        /// streams are not affected.
        /// </summary>
        protected void PauseHeartbeat()
        {
            foreach (var m in GetBinaryMsgStreams())
                m.IsHeartbeatPaused = true;
        }

        protected void ResumeHeartbeat()
        {
            foreach (var m in GetBinaryMsgStreams())
                m.IsHeartbeatPaused = false;
        }


        /// <summary>
        /// Yields lazily, so the stream set is re-read each time a caller enumerates it.
        /// </summary>
        private IEnumerable<SCFBinaryMsgStream> GetBinaryMsgStreams()
        {
            // A composite stream yields its TCP, Bluetooth and USB parts in that order, each only
            // when it is a binary stream.
            SCFCompositeStream compStream = _scfDevInterface.MsgStream as SCFCompositeStream;
            if (compStream != null)
            {
                var tcpStream = compStream.TCPStream as SCFBinaryMsgStream;
                if (tcpStream != null)
                    yield return tcpStream;

                var bluetoothStream = compStream.BTStream as SCFBinaryMsgStream;
                if (bluetoothStream != null)
                    yield return bluetoothStream;

                var usbStream = compStream.USBStream as SCFBinaryMsgStream;
                if (usbStream != null)
                    yield return usbStream;
            }
            else
            {
                // Otherwise the interface's single stream is yielded only if it is itself binary.
                SCFBinaryMsgStream stream = _scfDevInterface.MsgStream as SCFBinaryMsgStream;
                if (stream != null)
                    yield return stream;
            }
        }

        public SCFStringMsgStream StringMsgStream
        {
            get { return _scfDevInterface.StringMsgStream; }
        }

        /// <summary>
        /// Detaches each binary stream with true, after which the device stops answering through
        /// those streams.
        /// </summary>
        public void SimulateFrozenDevice()
        {
            foreach (var m in GetBinaryMsgStreams())
                m.Detach(true);
        }
    }
}
