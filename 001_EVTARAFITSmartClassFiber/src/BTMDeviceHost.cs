/*
 * Wraps a fiber-inspection device's command channel in a host object that exposes autofocus, focus
 * motor, calibration, profile, connector and touch-screen operations as ordinary methods and
 * properties. The constructor builds one named command, function, property or event object per
 * device message, wires event handlers, picks the auto-calibration mode from device family and
 * firmware version, and then registers every member with the base class. Incoming device messages
 * update shared flags such as the busy flag, running-test and autofocus flags and a lost-heartbeat
 * counter. The heartbeat handler reads those flags to decide how many missed heartbeats to
 * tolerate before letting the base treat the link as lost. Most properties fetch the device value
 * lazily on first read and then return the cached value.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Threading;

using EVTARA.FIT.Logging;
using EVTARA.FIT.Devices;

using EVTARA.FIT.Communication;

using System.Collections.ObjectModel;

using EVTARA.FIT.DotNetCommons;

namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// Host for one device, extending the base host with focus-motor queuing, connector file
    /// transfer and busy-aware heartbeat tolerance; it is disposed when the device reports a power
    /// event.
    /// </summary>
    public class BTMDeviceHost : DolphinDeviceHost, IDisposable
    {
        /// <summary>
        /// Base wait in milliseconds for connector map, get, put and delete calls; each call adds
        /// GetTimeoutOffset() to it.
        /// </summary>
        private const int DEFAULT_CONNECTOR_TIMEOUT = 5000;
        /// <summary>
        /// Minimum firmware at which a FiberVisualAnalyzer device gets lighting-only auto
        /// calibration in the constructor.
        /// </summary>
        private static readonly Version AutoLightingCalVersion = new Version("2.0.1835.3309");
        /// <summary>
        /// Minimum firmware at which a FiberCheck device gets sizing and lighting auto calibration,
        /// which also switches the device key used for the enable property.
        /// </summary>
        private static readonly Version AutoSizeAndLightCalVersion = new Version("2.2.953.3364");

        #region Variables

        private DeviceFunction<AutoFocusResultCode> _AutoFocusCmd;
        /// <summary>
        /// Carries the AutoFocus message with a nullable result: a message with no value marks
        /// autofocus start, one with a value marks its end.
        /// </summary>
        private DeviceEvent<AutoFocusResultCode?> _autoFocusDeviceEvent;
        private DeviceFunction<FocusMotorCalResult> _FocusMotorCalibrate = null;
        private DeviceCommand _FocusMotorEnable = null;
        private DeviceCommand _FocusMotorDisable = null;
        private DeviceProperty<bool> _AutoFocusOnInsert = null;
        private DeviceProperty<bool> _TestOnAutoFocus = null;
        private DeviceProperty<bool> _NotifyAFOnInsert = null;
        private DeviceCommand<int> _FocusMotorMoveRel = null;
        private DeviceEvent<int> _FocusMotorMoveComplete = null;
        private DeviceEvent<int> _AutoFocusOnInsertComplete = null;
        private DeviceEvent _testStartedDeviceEvent;
        private DeviceEvent<ConnTestFiberState[]> _connTestFiberStateReceivedEvent;
        private DeviceProperty<OverlayMode> _testImageOverlays;
        private DeviceEvent _saveStartedEvent;
        private DeviceEvent _saveFinishedEvent;
        private DeviceEvent _saveButtonPressed;
        private DeviceEvent _captureStartedEvent;
        private DeviceEvent _captureFinishedEvent;
        /// <summary>
        /// Per-fiber results of the latest connector test; cleared when a test starts and replaced
        /// wholesale by each ConnTestState message, so readers get a copy through
        /// LastConnectorTestResults.
        /// </summary>
        private List<ConnTestFiberState> _lastConnTestFiberState = new List<ConnTestFiberState>();
        private DeviceEvent _powerOffEvent;
        private DeviceProperty<string> _selectedProfileHandle;
        private DeviceProperty<int> _selectedCalIndex;
        private DeviceProperty<int> _minCentrationUm = null;
        /// <summary>
        /// Created last in the constructor because its device key depends on the auto-calibration
        /// mode worked out there.
        /// </summary>
        private DeviceProperty<bool> _isAutoCalEnabled = null;
        private DeviceProperty<bool?> _showCenteringLimit = null;
        private DeviceEvent<byte> _TestAutoFocusButtonPressedEvent;

        private DeviceFunction<int> _autoFocusCount;
        private DeviceFunction<long> _focusMotorStepCount;

        private DeviceCommand<string> _physicalPanX;
        private DeviceCommand<int> _autoPanX;

        public event EventHandler AutoFocusedOnFiberInserted;
        public event EventHandler TestStarted;
        public event EventHandler AutoFocusStarted;
        public event EventHandler<AutoFocusResultCode> AutoFocusFinished;
        public event EventHandler SaveButtonPressed;
        public event Action<int> TestAutoFocusButtonPressed;

        private DeviceCommand _chamferFocusMove = null;
        private DeviceProperty<int> _chamferFocusOffset = null;

        public Dictionary<string, string> DeviceConnectorMap { get; private set; }
        protected ReadOnlyDeviceProperty<int> _connectorCount;
        protected DeviceCommand _connectorMap;
        protected DeviceFunction<Dictionary<string, string>, string> _EchoLoadConnectorMapComplete;
        protected DeviceFunction<SmartFiberFile, string> _connectorGet;
        protected DeviceProperty<string> _connectorHandle;
        protected DeviceFunction<ImportedImagePackage, int> _getConnectorTest;
        protected DeviceFunction<ImportedImagePackage, string> _EchoLoadConnectorTestComplete;
        protected DeviceFunction<SmartFiberFileStatus, string> _ConnectorDelete;
        protected DeviceFunction<StoreFileStatus, string> _ConnectorPut;
        protected DeviceFunction<byte[]> _getConnectorImage;
        protected DeviceProperty<LCDStreamState> _touchScreenLCDStreamState = null;
        protected DeviceCommand _touchScreenCommandExecute = null;
        protected DeviceCommand<string> _touchScreenCommandType = null;
        protected DeviceCommand<int> _touchScreenX = null;
        protected DeviceCommand<int> _touchScreenY = null;

        /// <summary>
        /// Guards _movesInProgress and _queuedSteps, which are changed both by callers of
        /// FocusMotorMoveRel and by the move-complete event handler.
        /// </summary>
        private object _movementLock = new object();
        /// <summary>
        /// Number of relative moves sent to the device and not yet confirmed by
        /// FocusMotorMoveComplete; kept at three or fewer.
        /// </summary>
        private int _movesInProgress;
        /// <summary>
        /// Net steps requested while three moves were outstanding; folded into the next move that
        /// is sent.
        /// </summary>
        private int _queuedSteps;

        /// <summary>
        /// Shared busy flag set by test, autofocus, save, capture, import and connector transfers;
        /// it widens the heartbeat tolerance in scfDevInterface_LostHeartbeat.
        /// </summary>
        private bool _deviceIsBusy = false;

        /// <summary>
        /// Count of consecutive lost heartbeats; reset to zero by every device activity message and
        /// by a regained heartbeat so a long operation starts with a fresh allowance.
        /// </summary>
        private int _lostHeartbeatCount = 0;

        private bool _isRunningAutofocus = false;
        private bool _isRunningTest = false;
        private bool _isSaving = false;

        private AutoCalSupport _autoCalSupport;
        private string _ssid = null;
        /// <summary>
        /// Last calibration index sent to or reported by the device; -1 forces the next
        /// SelectedCalibrationIndex assignment to be sent whatever its value.
        /// </summary>
        private int _cachedCalIndex = -1;
        #endregion

        #region Constructors

        /// <summary>
        /// Each device object is bound by message name to the shared interface, and those built
        /// with _abortAllWaitingHandle can have their waits cut short through that handle. Handlers
        /// are attached before RegisterAllMembers runs so no registered event arrives without its
        /// handler.
        /// </summary>
        public BTMDeviceHost(SCFDeviceInterfaceBase deviceInterface)
            : base(deviceInterface)
        {

            // Function form of AutoFocus used by AutoFocus(); it shares the message name with
            // _autoFocusDeviceEvent, so OnInputMessage routes that message to both by hand.
            this._AutoFocusCmd = new DeviceFunction<AutoFocusResultCode>("AutoFocus", this._deviceInterface, this._abortAllWaitingHandle);

            this._autoFocusDeviceEvent = new DeviceEvent<AutoFocusResultCode?>("AutoFocus");
            this._autoFocusDeviceEvent.MessageReceived += new Action<AutoFocusResultCode?>(autoFocusDeviceEvent_MessageReceived);

            this._FocusMotorMoveRel = new DeviceCommand<int>("FocusMotorMoveRel", this._deviceInterface);
            this._FocusMotorEnable = new DeviceCommand("FocusMotorEnable", this._deviceInterface);
            this._FocusMotorDisable = new DeviceCommand("FocusMotorDisable", this._deviceInterface);
            this._FocusMotorCalibrate = new DeviceFunction<FocusMotorCalResult>("FocusMotorCalibrate", this._deviceInterface);
            this._FocusMotorMoveComplete = new DeviceEvent<int>("FocusMotorMoveComplete");
            this._AutoFocusOnInsertComplete = new DeviceEvent<int>("AutoFocusOnInsertComplete");

            this._NotifyAFOnInsert = new DeviceProperty<bool>("NotifyAFOnInsert", "NotifyAFOnInsert", this._deviceInterface);
            this._FocusMotorMoveComplete.MessageReceived += new Action<int>(_OnMoveFinished);
            this._AutoFocusOnInsertComplete.MessageReceived += new Action<int>(_OnAutoFocusOnInsertFinished);
            this._minCentrationUm = new DeviceProperty<int>("MinCentrationUM", "MinCentrationUM", this._deviceInterface);
            this._AutoFocusOnInsert = new DeviceProperty<bool>("AutoFocusOnInsert", "AutoFocusOnInsert", this._deviceInterface);
            this._TestOnAutoFocus = new DeviceProperty<bool>("TestOnAutoFocus", "TestOnAutoFocus", this._deviceInterface);

            this._connTestFiberStateReceivedEvent = new DeviceEvent<ConnTestFiberState[]>("ConnTestState");

            this._connTestFiberStateReceivedEvent.MessageReceived += new Action<ConnTestFiberState[]>(_connTestFiberStateReceivedEvent_MessageReceived);

            this._testStartedDeviceEvent = new DeviceEvent("TestStarted");
            this._testStartedDeviceEvent.MessageReceived += new Action(testStartedDeviceEvent_MessageReceived);

            this._testImageOverlays = new DeviceProperty<OverlayMode>("TestedImageOverlays", "TestedImageOverlays", this._deviceInterface);

            this._saveStartedEvent = new DeviceEvent("SaveStarted");
            this._saveFinishedEvent = new DeviceEvent("SaveFinished");
            this._saveButtonPressed = new DeviceEvent("SaveButtonPressed");

            this._captureStartedEvent = new DeviceEvent("CaptureStarted");
            this._captureFinishedEvent = new DeviceEvent("CaptureFinished");

            this._saveStartedEvent.MessageReceived += new Action(saveStartedEvent_MessageReceived);
            this._saveFinishedEvent.MessageReceived += new Action(saveFinishedEvent_MessageReceived);
            this._saveButtonPressed.MessageReceived += new Action(saveButtonPressed_MessageReceived);
            this._captureStartedEvent.MessageReceived += new Action(_captureStartedEvent_MessageReceived);
            this._captureFinishedEvent.MessageReceived += new Action(_captureFinishedEvent_MessageReceived);

            this._powerOffEvent = new DeviceEvent("Power");
            this._powerOffEvent.MessageReceived += new Action(powerOffEvent_MessageReceived);

            this._selectedProfileHandle = new DeviceProperty<string>("SelectedProfileHandle", "AppliedProfile", this._deviceInterface);
            this._selectedCalIndex = new DeviceProperty<int>("SelectedCalibrationIndex", "SelectedCalibrationIndex", this._deviceInterface);
            this._selectedCalIndex.PropertyChanged += new PropertyChangeEventHandler<int>(selectedCalIndex_PropertyChanged);
            this._showCenteringLimit = new DeviceProperty<bool?>("ShowCenteringLimit", "ShowCenteringLimit", this._deviceInterface);

            this._physicalPanX = new DeviceCommand<string>("PhysicalPanX", this._deviceInterface);
            this._autoPanX = new DeviceCommand<int>("AutoPanX", this._deviceInterface);

            this._chamferFocusMove = new DeviceCommand("ChamferFocusMove", this._deviceInterface);
            this._chamferFocusOffset = new DeviceProperty<int>("ChamferFocusOffset", "ChamferFocusOffset", this._deviceInterface);

            this._connectorCount = new ReadOnlyDeviceProperty<int>("ConnectorCount", "ConnectorCount", this._deviceInterface, this._abortAllWaitingHandle);
            this._connectorMap = new DeviceCommand("ConnectorMap", this._deviceInterface, this._abortAllWaitingHandle);
            this._EchoLoadConnectorMapComplete = new DeviceFunction<Dictionary<string, string>, string>("EchoLoadConnectorMapComplete", this._deviceInterface, this._abortAllWaitingHandle);
            this._connectorGet = new DeviceFunction<SmartFiberFile, string>("ConnectorGet", this._deviceInterface, this._abortAllWaitingHandle);
            this._connectorHandle = new DeviceProperty<string>("SelectedConnectorHandle", "ConnectorHandle", this._deviceInterface, this._abortAllWaitingHandle);
            this._getConnectorTest = new DeviceFunction<ImportedImagePackage, int>("GetConnectorTest", this._deviceInterface, this._abortAllWaitingHandle);
            this._EchoLoadConnectorTestComplete = new DeviceFunction<ImportedImagePackage, string>("EchoLoadConnectorTestComplete", this._deviceInterface, this._abortAllWaitingHandle);
            this._ConnectorPut = new DeviceFunction<StoreFileStatus, string>("ConnectorPut", this._deviceInterface, this._abortAllWaitingHandle);
            this._ConnectorDelete = new DeviceFunction<SmartFiberFileStatus, string>("ConnectorDelete", this._deviceInterface, this._abortAllWaitingHandle);
            this._getConnectorImage = new DeviceFunction<byte[]>("GetConnectorImage", this._deviceInterface, this._abortAllWaitingHandle);

            this._touchScreenLCDStreamState = new DeviceProperty<LCDStreamState>("LCDStreamState", "LCDStreamState", this._deviceInterface, this._abortAllWaitingHandle);
            this._touchScreenCommandExecute = new DeviceCommand("LCDCommandExecute", this._deviceInterface, this._abortAllWaitingHandle);
            this._touchScreenCommandType = new DeviceCommand<string>("LCDCommandType", this._deviceInterface, this._abortAllWaitingHandle);
            this._touchScreenX = new DeviceCommand<int>("LCDScreenX", this._deviceInterface, this._abortAllWaitingHandle);
            this._touchScreenY = new DeviceCommand<int>("LCDScreenY", this._deviceInterface, this._abortAllWaitingHandle);

            this._TestAutoFocusButtonPressedEvent = new DeviceEvent<byte>("TestAutoFocusButtonPress");

            this._autoFocusCount = new DeviceFunction<int>("AutoFocusCount", this._deviceInterface);
            this._focusMotorStepCount = new DeviceFunction<long>("FocusMotorStepCount", this._deviceInterface);

            // Lost and regained heartbeats drive the tolerance counter; the handler can cancel a
            // loss while the device is known to be busy.
            deviceInterface.LostHeartbeat += new CancelEventHandler(scfDevInterface_LostHeartbeat);
            deviceInterface.RegainedHeartbeat += new EventHandler(scfDevInterface_RegainedHeartbeat);

            deviceInterface.ConnectionTypeChanged += (o, e) => { NotifyPropertyChanged("ConnectionType"); };

            this._TestAutoFocusButtonPressedEvent.MessageReceived += new Action<byte>(_TestAutoFocusButtonPressedEvent_MessageReceived);
            // Auto calibration defaults to none; a missing firmware version is treated as 0.0,
            // which is below both thresholds, so such devices stay at None.
            this._autoCalSupport = AutoCalSupport.None;
            string key = "AutoLightCalEnabled";
            Version ver = this._scfDevInterface.FirmwareVersion ?? new Version("0.0");
            // Example: a FiberVisualAnalyzer at or above AutoLightingCalVersion gets Lighting and
            // keeps the AutoLightCalEnabled key; a FiberCheck at or above
            // AutoSizeAndLightCalVersion gets SizingAndLighting and the AutoSizeAndLightCalEnabled
            // key; other families stay at None.
            if (this.DeviceFamily == DeviceFamily.FiberVisualAnalyzer && ver >= AutoLightingCalVersion)
                this._autoCalSupport = AutoCalSupport.Lighting;
            if (this.DeviceFamily == DeviceFamily.FiberCheck && ver >= AutoSizeAndLightCalVersion)
            {
                this._autoCalSupport = AutoCalSupport.SizingAndLighting;
                key = "AutoSizeAndLightCalEnabled";
            }
            this._isAutoCalEnabled = new DeviceProperty<bool>("IsAutoCalEnabled", key, this._deviceInterface);
            this._isAutoCalEnabled.PropertyChanged += new PropertyChangeEventHandler<bool>(_isAutoCalEnabled_PropertyChanged);

            // Must run after every member above is created, since it registers the members of this
            // type with the base host.
            base.RegisterAllMembers(typeof(BTMDeviceHost));
        }

        /// <summary>
        /// CaptureFinished clears the busy flag through EndCapture, the same path a caller uses.
        /// </summary>
        void _captureFinishedEvent_MessageReceived()
        {
            this.EndCapture();
        }
        /// <summary>
        /// CaptureStarted marks the device busy so heartbeat losses during capture are tolerated
        /// longer.
        /// </summary>
        void _captureStartedEvent_MessageReceived()
        {
            this.StartCapture();
        }

        #endregion
        /// <summary>
        /// Forwards the device's byte payload to subscribers, widened to int by the
        /// Action&lt;int&gt; event.
        /// </summary>
        void _TestAutoFocusButtonPressedEvent_MessageReceived(byte obj)
        {
            if (this.TestAutoFocusButtonPressed != null)
                this.TestAutoFocusButtonPressed(obj);
        }
        #region Event Message Handling
        /// <summary>
        /// A null value means autofocus has begun and a non-null value carries the finished result;
        /// both branches reset the heartbeat counter, and the busy and running flags are set on
        /// start and cleared on finish before subscribers are told.
        /// </summary>
        void autoFocusDeviceEvent_MessageReceived(AutoFocusResultCode? value)
        {
            this._lostHeartbeatCount = 0;
            if (value.HasValue == false)
            {
                this._deviceIsBusy = true;
                this._isRunningAutofocus = true;
                if (this.AutoFocusStarted != null)
                    this.AutoFocusStarted(this, EventArgs.Empty);
            }
            
            
            if (value.HasValue)
            {
                this._deviceIsBusy = false;
                this._isRunningAutofocus = false;
                if (AutoFocusFinished != null)
                    this.AutoFocusFinished(this, value.Value);

            }
        }
        /// <summary>
        /// AutoFocus messages bypass the base dispatch because two objects listen on that name. The
        /// function only sees messages that carry data, so it completes on the result and not on
        /// the start notice, while the event sees both to raise start and finish.
        /// </summary>
        protected override void OnInputMessage(InterfaceMessage msg)
        {
            if (msg.MessageType is string && (string)msg.MessageType == "AutoFocus")
            {
                
                if(msg.Data != null)
                    this._AutoFocusCmd.OnInputMessage(msg);
                this._autoFocusDeviceEvent.OnInputMessage(msg);
            }
            else
            {
                base.OnInputMessage(msg);
            }
        }

        /// <summary>
        /// A new test marks the device busy and running, which raises the heartbeat tolerance, and
        /// clears the previous per-fiber results before subscribers run.
        /// </summary>
        void testStartedDeviceEvent_MessageReceived()
        {

            this._lostHeartbeatCount = 0;
            this._deviceIsBusy = true;
            this._isRunningTest = true;
            this._lastConnTestFiberState.Clear();
            
            if (TestStarted != null)
            {
                TestStarted(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Flags are cleared before the base handler runs, so anything the base raises already sees
        /// the device as idle.
        /// </summary>
        protected override void testFinishedDeviceEvent_MessageReceived(ImportedImagePackage package)
        {

            this._lostHeartbeatCount = 0;
            this._deviceIsBusy = false;
            this._isRunningTest = false;
            base.testFinishedDeviceEvent_MessageReceived(package);
        }
        #endregion

        #region Methods

        #region Notify AF on insert

        /// <summary>
        /// On first read, fetches the value from the device with the default wait; the result of
        /// that fetch is ignored and Value is returned as it stands afterwards. The setter waits
        /// for the device rather than only requesting.
        /// </summary>
        public bool NotifyAFOnInsert
        {
            get
            {
                bool val = false;
                if (!this._NotifyAFOnInsert.ValueInitialized)
                {

                    this._NotifyAFOnInsert.GetValue(WaitTimeOut.Default, out val);

                }
                return this._NotifyAFOnInsert.Value;
            }
            set
            {
                this._NotifyAFOnInsert.SetValue(WaitTimeOut.Default, value);
            }
        }
        #endregion Notify AF on insert

        #region Test after AF

        /// <summary>
        /// Same lazy fetch and blocking set pattern as NotifyAFOnInsert, for the TestOnAutoFocus
        /// device property.
        /// </summary>
        public bool TestOnAutoFocus
        {
            get
            {
                bool val = false;
                if (!this._TestOnAutoFocus.ValueInitialized)
                {

                    this._TestOnAutoFocus.GetValue(WaitTimeOut.Default, out val);

                }
                return this._TestOnAutoFocus.Value;
            }
            set
            {
                this._TestOnAutoFocus.SetValue(WaitTimeOut.Default, value);
            }
        }
        #endregion Test after AF

        #region Test after AF
        /// <summary>
        /// Same lazy fetch and blocking set pattern, for the AutoFocusOnInsert device property.
        /// </summary>
        public bool AutoFocusOnInsert
        {
            get
            {
                bool val = false;
                if (!this._AutoFocusOnInsert.ValueInitialized)
                {

                    this._AutoFocusOnInsert.GetValue(WaitTimeOut.Default, out val);

                }
                return this._AutoFocusOnInsert.Value;
            }
            set
            {
                this._AutoFocusOnInsert.SetValue(WaitTimeOut.Default, value);
            }
        }
        /// <summary>
        /// The status reported by the device is not passed on; subscribers only learn that an
        /// autofocus-on-insert finished.
        /// </summary>
        void _OnAutoFocusOnInsertFinished(int status)
        {
            if (this.AutoFocusedOnFiberInserted != null)
                this.AutoFocusedOnFiberInserted(this, new EventArgs());
        }
        #endregion Test after AF
        #region Focus Motor commands
        /// <summary>
        /// Called for each FocusMotorMoveComplete. A completion with no moves outstanding is
        /// ignored so the count cannot go negative. The queued move is sent on a thread-pool
        /// thread, which takes the lock only after this handler releases it.
        /// </summary>
        private void _OnMoveFinished(int position)
        {
            lock (this._movementLock)
            {
                if (this._movesInProgress > 0)
                {
                    this._movesInProgress--;
                    //queued steps are the result of attempts to move while other moves were in progress
                    //if there are queued steps and there are no current moves in progress, move the queued steps now
                    if (this._movesInProgress == 0 && this._queuedSteps > 0)
                        ThreadPool.QueueUserWorkItem((e) => this.FocusMotorMoveRel(0));
                }
            }
        }

        /// <summary>
        /// Example: with three moves outstanding, calls of 10 and -4 steps leave _queuedSteps at 6;
        /// once all three completions arrive, the handler calls this with 0, which sends one 6-step
        /// move. A call made with fewer than three outstanding sends its steps plus any queued
        /// steps at once.
        /// </summary>
        public void FocusMotorMoveRel(int steps)
        {
            lock (this._movementLock)
            {
                //there can only be so many moves in progress
                if (this._movesInProgress < 3)
                {
                    int nSteps = steps + this._queuedSteps; //add up any queued steps with new step request and move them all together
                    this._movesInProgress++;
                    this._queuedSteps = 0;
                    this._FocusMotorMoveRel.Execute(nSteps);
                }
                else //there are enough moves in graph, queue the steps
                    this._queuedSteps += steps;
            }
        }
        #endregion Focus Motor commands
        #region FiberChek Only Commands

        /// <summary>
        /// Depends only on device type, checked through SCFUtils.IsSturgeon.
        /// </summary>
        public bool SupportsCentrationLimits
        {
            get { return SCFUtils.IsSturgeon(this.DeviceType); }
        }
        /// <summary>
        /// Blocks with no time limit until the device returns a calibration result; returns false
        /// when the wait ends without one.
        /// </summary>
        public bool CalibrateFocusMotor(out FocusMotorCalResult result)
        {
            return this._FocusMotorCalibrate.ExecuteAndWait(WaitTimeOut.Forever, out result);
        }

        /// <summary>
        /// Waits without limit for the autofocus result; if the wait fails, returns Int32.MinValue
        /// cast to the enum so callers can tell it apart from a reported code. On success, sleeps
        /// DEFAULT_TIMEOUT before returning the device's code.
        /// </summary>
        public AutoFocusResultCode AutoFocus()
        {
            AutoFocusResultCode ret = AutoFocusResultCode.Success;

            if (!this._AutoFocusCmd.ExecuteAndWait(WaitTimeOut.Forever, out ret))
            {
                return (AutoFocusResultCode)Int32.MinValue;
            }

            Thread.Sleep(DEFAULT_TIMEOUT);
            return ret;
        }

        public void EnableMotor()
        {
            this._FocusMotorEnable.Execute();
        }

        public void DisableMotor()
        {
            this._FocusMotorDisable.Execute();
        }

        /// <summary>
        /// Negative device values mean no limit and read as null; writing null sends -1. Example:
        /// setting 5 requests 5, setting null requests -1, which then reads back as null. A fetch
        /// timeout is only logged, and the current Value is still used.
        /// </summary>
        public int? MinCentrationUM
        {
            get
            {
                if (!this._minCentrationUm.ValueInitialized)
                {
                    int val;
                    if (!this._minCentrationUm.GetValue(WaitTimeOut.Default, out val))
                    {
                        SCFDeviceHostBase.Logger.Warn("Timed out getting min centration um.");
                    }
                }

                if (this._minCentrationUm.Value < 0)
                    return null;

                return this._minCentrationUm.Value;
            }
            set
            {
                this._minCentrationUm.RequestSetValue(value.HasValue ? value.Value : -1);
            }
        }

        #endregion

        #region FiberChek Only properties

        /// <summary>
        /// Only FiberChek devices have this property: other types read null and ignore writes. On
        /// FiberChek, a failed first fetch returns null, and writing null throws.
        /// </summary>
        public OverlayMode? TestedImageOverlays
        {
            get
            {
                if (this.DeviceType != SCFDeviceType.FiberChek)
                    return null;
                OverlayMode val;
                if (!this._testImageOverlays.ValueInitialized)
                {
                    if (!this._testImageOverlays.GetValue(WaitTimeOut.Default, out val))
                    {
                        SCFDeviceHostBase.Logger.Warn("Timed out getting overlays property.");
                        return null;
                    }
                }

                return this._testImageOverlays.Value;
            }
            set
            {
                if (this.DeviceType != SCFDeviceType.FiberChek)
                    return;

                if (value == null)
                    throw new ArgumentNullException("value");

                this._testImageOverlays.RequestSetValue(value.Value);
            }
        }
        #endregion FiberChek Only properties

        #region independent busy flag set
        /// <summary>
        /// Capture and import pairs only toggle the shared busy flag and reset the heartbeat
        /// counter; they do not touch the test, autofocus or save flags.
        /// </summary>
        public void StartCapture()
        {
            this._deviceIsBusy = true;
            this._lostHeartbeatCount = 0;
        }
        public void EndCapture()
        {
            this._deviceIsBusy = false;
            this._lostHeartbeatCount = 0;
        }

        public void StartImport()
        {
            this._deviceIsBusy = true;
            this._lostHeartbeatCount = 0;
        }
        public void EndImport()
        {
            this._deviceIsBusy = false;
            this._lostHeartbeatCount = 0;
        }

        #endregion

        #region Heartbeat

        /// <summary>
        /// Losses counted before reaching the threshold are cancelled; the base acts on a loss only
        /// once the count reaches it. Example: a FiberVisualAnalyzer that is busy but not testing
        /// has threshold 5, so losses seen at counts 0 to 4 are cancelled and the sixth consecutive
        /// loss is not. A non-analyzer that is idle has threshold 0, so its first loss goes
        /// through.
        /// </summary>
        void scfDevInterface_LostHeartbeat(object sender, CancelEventArgs e)
        {
            int threshold = 0;

            if (this.DeviceFamily == DeviceFamily.FiberVisualAnalyzer)
            {
                if (this._isRunningTest)
                    threshold = 10; //5 seconds, center, plus extra for good measure
                else if(this._deviceIsBusy)
                    threshold = 5;  //2.5 seconds, to allow for the insertion movements
                else
                    threshold = 2;  //1 seconds, otherwise
            }
            else
            {
                if (this._deviceIsBusy)
                    threshold = 3;  //1.5 seconds, to allow for the insertion movements
                else
                    threshold = 0;  //no threshold, otherwise
            }

            // The counter is compared before it is incremented, so a threshold of n tolerates
            // exactly n consecutive losses.
            if (this._lostHeartbeatCount < threshold)
            {
				e.Cancel = true;
            }
            this._lostHeartbeatCount++;

        }

        /// <summary>
        /// Any heartbeat restores the full allowance for the next run of losses.
        /// </summary>
        void scfDevInterface_RegainedHeartbeat(object sender, EventArgs e)
        {
            this._lostHeartbeatCount = 0;
        }

        #endregion

        #region save methods
        /// <summary>
        /// Saving marks the device busy for heartbeat tolerance and sets IsSaving until
        /// SaveFinished arrives.
        /// </summary>
        private void saveStartedEvent_MessageReceived()
        {
            this._deviceIsBusy = true;
            this._isSaving = true;
            this._lostHeartbeatCount = 0;
        }
        private void saveFinishedEvent_MessageReceived()
        {
            this._deviceIsBusy = false;
            this._isSaving = false;
            this._lostHeartbeatCount = 0;
        }
        private void saveButtonPressed_MessageReceived()
        {
            if (this.SaveButtonPressed != null)
                SaveButtonPressed(this, EventArgs.Empty);
        }
        /// <summary>
        /// The device reporting a power event ends this host's life.
        /// </summary>
        private void powerOffEvent_MessageReceived()
        {
            this.Dispose();
        }
        #endregion
        #region AppliedProfile

        /// <summary>
        /// The USOC handle of the currently applied profile
        /// </summary>
        public string SelectedProfileHandle
        {
            // Fetches on first read using DEFAULT_TIMEOUT and returns null if that fetch fails;
            // later reads return the cached value without contacting the device. The setter only
            // requests the change and does not wait.
            get
            {

                string val;

                if (!this._selectedProfileHandle.ValueInitialized)
                {
                    if (!this._selectedProfileHandle.GetValue(DEFAULT_TIMEOUT, out val))
                    {
                        return null;
                    }
                }

                return this._selectedProfileHandle.Value;
            }
            set
            {
                this._selectedProfileHandle.RequestSetValue(value);
            }
        }
        /// <summary>
        /// Attempts to get the Applied profile, returns false if there was a problem
        /// </summary>
        /// <param name="value">The applied profile</param>
        /// <param name="timeout">The amount of time to wait in ms</param>
        /// <returns></returns>
        public bool GetSelectedProfileHandle(out string value, int timeout)
        {
            // Returns the cached value with true once initialized, so the timeout only applies to
            // the first fetch.
            if (this._selectedProfileHandle.ValueInitialized)
            {
                value = this._selectedProfileHandle.Value;
                return true;
            }
            else
            {
                return this._selectedProfileHandle.GetValue(timeout, out value);
            }
        }
        #endregion
        #region Selected Calibration Index
        /// <summary>
        /// Goes through the SelectedCalibrationIndex setter, so selecting the index already cached
        /// is not sent again.
        /// </summary>
        public override void SelectCalibration(int calIndex)
        {
            this.SelectedCalibrationIndex = calIndex;
        }        

        /// <summary>
        /// The calibration index of the currently applied profile
        /// </summary>
        public int SelectedCalibrationIndex
        {
            // Returns -1 if the first fetch fails within DEFAULT_TIMEOUT, the same value that
            // marks the cache as unknown.
            get
            {
                int val;

                if (!this._selectedCalIndex.ValueInitialized)
                {
                    if (!this._selectedCalIndex.GetValue(DEFAULT_TIMEOUT, out val))
                    {
                        return -1;
                    }
                }

                return this._selectedCalIndex.Value;
            }
            set
            {
                // Example: with the cache at 2, assigning 2 sends nothing and assigning 3 sends 3
                // and caches it; after the cache is reset to -1, assigning 2 is sent again.
                if(value != this._cachedCalIndex)
                {
                    this._cachedCalIndex = value;
                    this._selectedCalIndex.RequestSetValue(value);
                }
            }
        }

        /// <summary>
        /// Device-reported changes refresh the cache so a later assignment of the same index is
        /// skipped.
        /// </summary>
        void selectedCalIndex_PropertyChanged(object sender, PropertyChangedEventArgs<int> args)
        {
            this._cachedCalIndex = args.NewValue;
        }

        /// <summary>
        /// Attempts to get the calibration index of the currently applied profile, returns false if there was a problem
        /// </summary>
        /// <param name="value">The calibration index</param>
        /// <param name="timeout">The amount of time to wait in ms</param>
        /// <returns></returns>
        public bool GetSelectedCalibrationIndex(out int value, int timeout)
        {
            // Same cached-or-fetch pattern as GetSelectedProfileHandle, for the calibration index.
            if (this._selectedCalIndex.ValueInitialized)
            {
                value = this._selectedCalIndex.Value;
                return true;
            }
            else
            {
                return this._selectedCalIndex.GetValue(timeout, out value);
            }
        }
        #endregion
        #region Auto Calibration
        public AutoCalSupport AutoCalSupport
        {
            get { return this._autoCalSupport; }
        }

        /// <summary>
        /// True for Lighting and SizingAndLighting, as decided in the constructor.
        /// </summary>
        public bool SupportsAutoCal
        {
            get { return this._autoCalSupport != AutoCalSupport.None; }
        }

        /// <summary>
        /// Unsupported devices read false and ignore writes. The first read waits 1500 ms and
        /// returns false on failure. The setter skips the round trip when the cached value already
        /// matches, and otherwise waits up to 1500 ms for the device.
        /// </summary>
        public bool IsAutoCalEnabled
        {
            get
            {
                if (!this.SupportsAutoCal)
                    return false;
                bool val;
                if (!this._isAutoCalEnabled.ValueInitialized)
                {
                    if (!this._isAutoCalEnabled.GetValue(1500, out val))
                    {
                        return false;
                    }
                }

                return this._isAutoCalEnabled.Value;
            }
            set
            {
                if (!this.SupportsAutoCal)
                    return;
                if (!this._isAutoCalEnabled.ValueInitialized || this._isAutoCalEnabled.Value != value)
                {
                    this._isAutoCalEnabled.SetValue(1500, value);
                }
            }
        }

        /// <summary>
        /// When auto calibration turns on, the cached index is cleared so the next explicit
        /// calibration selection is always sent.
        /// </summary>
        void _isAutoCalEnabled_PropertyChanged(object sender, PropertyChangedEventArgs<bool> args)
        {
            if (args.NewValue)
                this._cachedCalIndex = -1;
        }
        #endregion

        /// <summary>
        /// Changing the high exposure also clears the cached calibration index before the base
        /// applies the exposure, so a later SelectCalibration is resent even for the same index.
        /// </summary>
        public override double HighExposure
        {
            set
            {
                this._cachedCalIndex = -1;
                base.HighExposure = value;
            }
        }

        /// <summary>
        /// Reads null when the device returned an error for this property; the first fetch's own
        /// result is ignored. Assigning null sends nothing.
        /// </summary>
        public bool? ShowCenteringLimit
        {
            get
            {
                if (!this._showCenteringLimit.ValueInitialized)
                {
                    bool? val;
                    this._showCenteringLimit.GetValue(WaitTimeOut.Default, out val);
                }
                
                if (!this._showCenteringLimit.ReturnedError)
                    return this._showCenteringLimit.Value;
                else
                    return null;
            }
            set
            {
                if (value.HasValue)
                {
                    this._showCenteringLimit.RequestSetValue(value.Value);
                }
            }
        }

        /// <summary>
        /// Built once and cached only on success; for other families, or when the label cannot be
        /// read in 750 ms or has 9 characters or fewer, it stays null and is retried on the next
        /// read. Example: label "1234567890" gives the device type with underscores turned into
        /// hyphens, then "-12345-7890", with "-S" inserted before the first hyphen for product code
        /// "0972".
        /// </summary>
        public string SSID
        {
            get 
            {
                //calculate the SSID if it not already done
                if (this._ssid == null)
                {
                    if (this.DeviceFamily == DeviceFamily.FiberCheck || this.DeviceFamily == DeviceFamily.FiberVisualAnalyzer)
                    {
                        string label;
                        //get the label from the device
                        if (this.GetLabel(out label, 750) && label != null && label.Length > 9)
                        {
                            string suffix = "";
                            if (this.ProductCode == "0972")
                            {
                                suffix = "-S";
                            }
                            //first five digits of label
                            //last four digits of label
                            //join
                            this._ssid = this.DeviceType.ToInvariantString().Replace('_', '-') + suffix + "-" + label.Substring(0, 5) + "-" + label.Substring(label.Length - 4, 4);
                        }
                    }
                }
                return this._ssid; 
            }
        }

        /// <summary>
        /// Asks the device for its autofocus count and waits the default time; false means no
        /// answer arrived.
        /// </summary>
        public bool GetAutoFocusCount(out int value)
        {
            return this._autoFocusCount.ExecuteAndWait(WaitTimeOut.Default, out value);
        }
        /// <summary>
        /// Same pattern for the focus motor's total step count, returned as a long.
        /// </summary>
        public bool GetFocusMotorStepCount(out long value)
        {
            return this._focusMotorStepCount.ExecuteAndWait(WaitTimeOut.Default, out value);
        }
        #region Connector
        /// <summary>
        /// The handle of the currently applied connector
        /// </summary>
        public string SelectedConnectorHandle
        {
            // Same lazy pattern as SelectedProfileHandle: null if the first fetch fails, cached
            // afterwards, and the setter only requests.
            get
            {
                string val;

                if (!this._connectorHandle.ValueInitialized)
                {
                    if (!this._connectorHandle.GetValue(DEFAULT_TIMEOUT, out val))
                    {
                        return null;
                    }
                }

                return this._connectorHandle.Value;
            }
            set
            {
                this._connectorHandle.RequestSetValue(value);
            }
        }
        /// <summary>
        /// Attempts to get the Applied connector, returns false if there was a problem
        /// </summary>
        /// <param name="value">The applied connector</param>
        /// <param name="timeout">The amount of time to wait in ms</param>
        /// <returns></returns>
        public bool GetSelectedConnectorHandle(out string value, int timeout)
        {
            // Cached value first; the device is only asked while the handle is uninitialized.
            if (this._connectorHandle.ValueInitialized)
            {
                value = this._connectorHandle.Value;
                return true;
            }
            else
            {
                return this._connectorHandle.GetValue(timeout, out value);
            }
        }

        /// <summary>
        /// Once the count is initialized, it is returned from cache without logging; only an actual
        /// device fetch logs the count or a failure.
        /// </summary>
        public bool GetConnectorCount(out int count, int timeout=DEFAULT_TIMEOUT)
        {
            if (this._connectorCount.ValueInitialized)
            {
                count = this._connectorCount.Value;
                return true;
            }
            var result = this._connectorCount.GetValue(timeout, out count);
            if(result)
                SCFDeviceHostBase.Logger.Trace("Connector Count {0}", count);
            else
                SCFDeviceHostBase.Logger.Warn("Failed to get connector count from device");
            return result;
        }

        public Dictionary<string, string> LoadConnectorMap()
        {
            Dictionary<string, string> map = new Dictionary<string, string>();

            //when we have more than 10 files,
            //it can take up to 5 seconds to directory list all the entries 
            //you don't always have more than 10, so don't always use this inflated time :-(
            int count = 0;
            // A first attempt uses the normal wait; if it fails, the count is asked again with the
            // longer unlock timeout. Both add the connection's timeout offset.
            bool success = this.GetConnectorCount(out count, DEFAULT_TIMEOUT + this.GetTimeoutOffset());
            if (!success)
                success = this.GetConnectorCount(out count, DEFAULT_UNLOCK_TIMEOUT + this.GetTimeoutOffset());

            // With zero connectors or no count, no map request is sent and DeviceConnectorMap
            // keeps its previous value.
            if (success && count > 0)
            {
                // The ConnectorMap command starts the listing, and the echo function then waits
                // for the completion marker that carries the collected map.
                this._connectorMap.Execute();

                success = this._EchoLoadConnectorMapComplete.ExecuteAndWait(DEFAULT_CONNECTOR_TIMEOUT + this.GetTimeoutOffset(), out map, "CONNECTOR_MAP_LOAD_COMPLETE");

                if (success)
                {
                    this.DeviceConnectorMap = map;
                }
                else
                {
                    SCFDeviceHostBase.Logger.Warn("Failed to get connector map from device");
                }
            }

            return map;
        }

        /// <summary>
        /// Returns null when the device does not answer in time or returns no file; a file with a
        /// failure status still yields a definition that has only its handle set.
        /// </summary>
        public SCFConnectorDefinition GetConnector(string handle)
        {
            SmartFiberFile file;
            if (this._connectorGet.ExecuteAndWait(DEFAULT_CONNECTOR_TIMEOUT + this.GetTimeoutOffset(), out file, handle))
            {
                if (file != null)
                {
                    return ParseConnectorFile(file, handle);
                }
            }
            return null;
        }

        /// <summary>
        /// Each line is split at its first space into key and value, and lines without a space are
        /// skipped. Numbers that fail to parse become 0, and spacings are given in nm and stored in
        /// um. Example: "rowspacingnm 250000" sets RowSpacingUM to 250.
        /// </summary>
        private SCFConnectorDefinition ParseConnectorFile(SmartFiberFile file, string handle)
        {
            SCFConnectorDefinition connDef = new SCFConnectorDefinition();

            connDef.FileHandle = handle;
            int numConnectorFibers = 0;
            List<bool> fibers = new List<bool>();

            if (file.Status == SmartFiberFileStatus.Success)
            {
                string[] lines = Encoding.UTF8.GetString(file.Data).Split('\n');
                foreach (string line in lines)
                {
                    string[] args = line.Split(new char[] { ' ' }, 2);
                    if (args.Length >= 2)
                    {
                        string key = args[0].Trim();
                        string value = args[1].Trim();
                        switch (key)
                        {
                            case "connectorname":
                                connDef.Name = value.Trim('"');
                                break;
                            case "connectorkind":
                                connDef.FiberType = value;
                                break;
                            // FIBER lines are only kept when their index is below this count, so
                            // it must appear before them in the file; while it is still 0, every
                            // FIBER line is dropped.
                            case "numconnectorfibers":
                                numConnectorFibers = MiscUtils.TryParseInt(value, 0);
                                break;
                            case "numconnectorrows":
                                connDef.RowCount = MiscUtils.TryParseInt(value, 0);
                                break;
                            case "numconnectorcolumns":
                                connDef.ColumnCount = MiscUtils.TryParseInt(value, 0);
                                break;
                            case "columnspacingnm":
                                connDef.ColumnSpacingUM = MiscUtils.TryParseDouble(value, 0) / 1000.0;
                                break;
                            case "rowspacingnm":
                                connDef.RowSpacingUM = MiscUtils.TryParseDouble(value, 0) / 1000.0;
                                break;
                            default:
                                {
                                    // The key test is case-sensitive: "FIBER" lines are split on
                                    // every space, and the fourth token set to ON marks the fiber
                                    // as on. Example: "FIBER 2 x ON" with four fibers declared
                                    // appends true. Flags are appended in file order, and the
                                    // index is used only for the range check.
                                    if (key == "FIBER")
                                    {
                                        string[] fiberArgs = line.Split(' ');
                                        int fiberIndex = MiscUtils.TryParseInt(fiberArgs[1], 0);

                                        if (fiberIndex < numConnectorFibers)
                                        {
                                            if (fiberArgs.Length > 3)
                                                fibers.Add(fiberArgs[3].Trim() == "ON");
                                        }
                                    }
                                    else
                                        //this is stored in a public dictionary so FiberChek can be dynamic and tolerant of other variables
                                        connDef.AuxInfo[key] = value;

                                    break;
                                }
                        }
                    }
                }

                // Set only on a successful read; a failed read leaves Fibers as the definition's
                // default.
                connDef.Fibers = new ReadOnlyCollection<bool>(fibers);
            }
            else
            {
                SCFDeviceHostBase.Logger.Error("Unable to retrieve connector file {0}, error = {1}", handle, file.Status);
            }

            return connDef;
        }

        /// <summary>
        /// The applied handle is read before uploading so that overwriting the connector currently
        /// in use can be followed by a re-apply. Returns null if the upload fails, and otherwise
        /// whatever status the put returned.
        /// </summary>
        public StoreFileStatus SaveConnector(SCFConnectorDefinition file, string handle)
        {
            string applConn = this.SelectedConnectorHandle;
            StoreFileStatus ret = null;

            SmartFiberFile sendFile = new SmartFiberFile()
            {
                Data = SmartFiberFile.UnparseConnectorData(file),
            };

            // The serialized connector is uploaded first, and then ConnectorPut stores it under
            // the handle.
            if (this.UploadPayload(sendFile, 3))
            {
                this._ConnectorPut.ExecuteAndWait(DEFAULT_CONNECTOR_TIMEOUT + this.GetTimeoutOffset(), out ret, handle);
                if (ret != null && ret.Status == SmartFiberFileStatus.Success)
                {

                    // Re-apply is sent only when the put succeeded and the handle is non-empty and
                    // equal to the applied one, so the device picks up the new contents.
                    if (!MiscUtils.IsNullOrEmpty(handle) && handle == applConn)
                    {
                        this.SendCommand("CONNECTOR APPLY " + handle + " NV");
                    }
                }
            }
            else
            {
                SCFDeviceHostBase.Logger.Warn("Upload Connector Failed");
            }

            return ret;
        }

        /// <summary>
        /// Returns the status the device reports for deleting the connector file under this handle.
        /// </summary>
        public SmartFiberFileStatus DeleteConnector(string handle)
        {
            SmartFiberFileStatus status = SmartFiberFileStatus.InternalError;
            this._ConnectorDelete.ExecuteAndWait(DEFAULT_CONNECTOR_TIMEOUT + this.GetTimeoutOffset(), out status, handle);
            return status;
        }
        #endregion

        #region Connector Test
        public ConnTestFiberState[] LastConnectorTestResults
        {
            get
            {
                // Returns a copy, so callers cannot alter the stored results and a later
                // ConnTestState message does not change an array already handed out.
                return this._lastConnTestFiberState.ToArray();
            }
        }
        /// <summary>
        /// Each message replaces the whole result set; an empty array leaves no results.
        /// </summary>
        void _connTestFiberStateReceivedEvent_MessageReceived(ConnTestFiberState[] connTestState)
        {
            this._lastConnTestFiberState.Clear();
            this._lastConnTestFiberState.AddRange(connTestState);
        }

        /// <summary>
        /// The busy flag covers the transfer so heartbeat losses are tolerated while the test
        /// package loads. The request is fire-and-forget, and completion comes from the echo marker
        /// within timeout plus offset. The flag is cleared whatever the result.
        /// </summary>
        public bool GetConnectorFiberTest(int index, out ImportedImagePackage package, int timeout)
        {

            this._deviceIsBusy = true;
            this._lostHeartbeatCount = 0;

            this._getConnectorTest.Execute(index);

            var result = this._EchoLoadConnectorTestComplete.ExecuteAndWait(timeout + this.GetTimeoutOffset(), out package, "CONNECTOR_TEST_LOAD_COMPLETE");

            if (!result)
            {
                SCFDeviceHostBase.Logger.Warn("Failed to load Connector Test with index \"{0}\" from device", index);
            }

            this._deviceIsBusy = false;

            return result;
        }

        /// <summary>
        /// Converts the raw bytes from the other overload; image stays null and false is returned
        /// when no bytes arrive.
        /// </summary>
        public bool GetConnectorImage(out SCFConnectorImage image, int timeout)
        {
            image = null;
            byte[] imageBytes;
            if (this.GetConnectorImage(out imageBytes, timeout))
            {
                image = SCFConnectorImage.FromBinary(imageBytes);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Treated as a busy transfer like GetConnectorFiberTest. Success needs both a completed
        /// wait and a non-null byte array.
        /// </summary>
        public bool GetConnectorImage(out byte[] imageBytes, int timeout)
        {
            this._deviceIsBusy = true;
            this._lostHeartbeatCount = 0;

            var result = this._getConnectorImage.ExecuteAndWait(timeout + this.GetTimeoutOffset(), out imageBytes);

            this._deviceIsBusy = false;

            return result && imageBytes != null;

        }
        #endregion
        #region LCD_PROPERTIES

        /// <summary>
        /// Lazy fetch on first read, ignoring whether it succeeds; the setter waits for the device.
        /// </summary>
        public LCDStreamState LCDStreamState
        {
            get
            {
                if (!this._touchScreenLCDStreamState.ValueInitialized)
                {
                    LCDStreamState val;
                    this._touchScreenLCDStreamState.GetValue(WaitTimeOut.Default, out val);
                }

                return this._touchScreenLCDStreamState.Value;
            }
            set
            {
                this._touchScreenLCDStreamState.SetValue(WaitTimeOut.Default, value);
            }
        }
        #endregion LCD_PROPERTIES

        #region Touch Screen Methods
        /// <summary>
        /// Together with the command type and the X and Y point methods, this sends one
        /// touch-screen command part per call; this call sends LCDCommandExecute.
        /// </summary>
        public void ExecuteLCDCommands()
        {
            this._touchScreenCommandExecute.Execute();
        }
        /// <summary>
        /// The enum name is sent as text.
        /// </summary>
        public void SendTouchScreenCommandType(LCDCommandType commandType)
        {
            this._touchScreenCommandType.Execute(commandType.ToString());
        }
        public void SendTouchXPoint(int x)
        {
            this._touchScreenX.Execute(x);
        }
        public void SendTouchYPoint(int y)
        {
            this._touchScreenY.Execute(y);
        }
        /// <summary>
        /// Steps are scaled by 12 and sent together with a fixed second value of 400 as one string;
        /// example: 5 steps sends "60 400".
        /// </summary>
        public void PhysicalPanX(int steps)
        {
            this._physicalPanX.Execute(String.Format("{0} {1}", steps * 12, 400));
        }
        public void AutoPanX(int steps)
        {
            this._autoPanX.Execute(steps);
        }
        #endregion Touch Screen methods

        /// <summary>
        /// The override, IsHostBusy and the message handlers all read and write the same
        /// _deviceIsBusy flag, so they always agree.
        /// </summary>
        public override bool IsDeviceBusy            
        {
            get { return _deviceIsBusy; }
            protected set { _deviceIsBusy = value; }
        }

        public override bool IsRunningAutofocus
        {
            get { return _isRunningAutofocus; }
            protected set { _isRunningAutofocus = value; }
        }
        public override bool IsRunningTest
        {
            get { return _isRunningTest; }
            protected set { _isRunningTest = value; }
        }
        public override bool IsSaving
        {
            get { return this._isSaving; }
            protected set { this._isSaving = value; }
        }
        /// <summary>
        /// Public setter onto the shared busy flag, which also changes the heartbeat tolerance.
        /// </summary>
        public bool IsHostBusy
        {
            get { return this._deviceIsBusy; }
            set { this._deviceIsBusy = value; }
        }
        #endregion

        /// <summary>
        /// Sends ChamferFocusMove with no device-type check, unlike ChamferFocusOffset.
        /// </summary>
        public void ChamferFocusMove()
        {
            this._chamferFocusMove.Execute();
        }

        /// <summary>
        /// Only FVAi_2030 devices use this offset: other types read 0 and ignore writes. On
        /// FVAi_2030 the first read fetches lazily and the setter waits for the device.
        /// </summary>
        public int ChamferFocusOffset
        {
            get
            {
                if (this.DeviceType != SCFDeviceType.FVAi_2030)
                    return 0;

                if (!this._chamferFocusOffset.ValueInitialized)
                {
                    int val;
                    this._chamferFocusOffset.GetValue(WaitTimeOut.Default, out val);
                }

                return this._chamferFocusOffset.Value;
            }
            set
            {
                if (this.DeviceType == SCFDeviceType.FVAi_2030)
                {
                    this._chamferFocusOffset.SetValue(WaitTimeOut.Default, value);
                }
            }
        }
    }
}
