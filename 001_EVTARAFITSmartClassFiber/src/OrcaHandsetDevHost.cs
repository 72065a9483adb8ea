/*
 * Wraps one handset reached through an SCF device interface. The constructor builds typed
 * property, function, command and event objects, each bound to a named device message, and
 * registers them. It then connects, tries to unlock, turns off video traffic and requests status.
 * Public members call those objects with fixed timeouts, mostly through ExecuteAndWait or
 * GetValue, which report success and fill an out value; many getters reuse a value already
 * received instead of asking again. File, firmware, configuration and language uploads go through
 * UploadPayload followed by a save function. The flags _isUpdatingFirmware and _isImporting and
 * the HostBusy property are shared with the heartbeat handler, which runs on another thread and
 * uses them to keep the link alive during long operations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using EVTARA.FIT.Devices;
using EVTARA.FIT.Devices.Firmware;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.Logging;
using EVTARA.FIT.SmartClassFiber.Firmware;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using EVTARA.FIT.Communication;
using System.Collections;
using System.Globalization;

namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// Builds on SCFDeviceHostBase, whose inherited members (_deviceInterface, _scfDevInterface,
    /// _abortAllWaitingHandle, SendCommand, Echo, SendAndReceiveMultiPart, UploadPayload,
    /// FirmwareVersion, DeviceType) do the actual messaging that the methods below wrap.
    /// </summary>
    public class OrcaHandsetDevHost : SCFDeviceHostBase, IDiscoverable
    {
        private static readonly ILogger _Logger = LoggingService.GetLogger(typeof(OrcaHandsetDevHost));

        /// <summary>
        /// Assigned only by LoadProfileMap, and only when the device answered the map request. A
        /// failed or skipped load leaves the previous map in place, or null if no load has
        /// succeeded yet.
        /// </summary>
        public Dictionary<string, string> DeviceProfileMap { get; private set; }

        #region Members

        //Property registration
        protected DeviceProperty<USBAppState> _usbAppState = null;
        protected DeviceProperty<AppState> _appState = null;
        protected DeviceProperty<DateTime> _DateTime = null;
        protected DeviceProperty<OPMType> _OPMType = null;
        protected DeviceProperty<CultureInfo> _Language = null;
        /// <summary>
        /// Language caches. _availableLangs holds the parsed LANGUAGE directory and _enabledLangs
        /// the enabled subset. Both stay null until first fetched, and callers receive ToList
        /// copies, so their edits do not reach the cache.
        /// </summary>
        protected IList<CultureInfo> _availableLangs = null;
        protected IList<CultureInfo> _enabledLangs = null;
        protected DeviceFunction<bool, string> _CreateDirectory = null;
        protected DeviceFunction<bool, string> _DeleteFileDir = null;
        /// <summary>
        /// Read only through ValueInitialized and Value. NeedsUpdate never sends a request for it,
        /// so it stays false until the device has reported a value.
        /// </summary>
        private ReadOnlyDeviceProperty<bool> _needsUpdate;
        protected DeviceProperty<bool> _UpdateInProgress = null;
        private DeviceFunction<bool> _CreateLanguageDir = null;
        private DeviceFunction<bool> _CreateLanguageDirGerman = null;
        private DeviceFunction<bool> _CreateLanguageDirEnglish = null;
        private DeviceFunction<bool> _CreateLanguageDirSpanish = null;
        private DeviceFunction<bool> _CreateLanguageDirFrench = null;
        private DeviceFunction<bool> _CreateLanguageDirItalian = null;
        private DeviceFunction<bool> _CreateLanguageDirPortuguese = null;
        protected DeviceFunction<List<string>, string> _DirectoryListing = null;
        private ReadOnlyDeviceProperty<bool> _needsWifiUpdate = null;
        protected DeviceFunction<int> _updateWifi = null;
        protected DeviceCommand _requestStatus = null;

        /* Fiber Orca command definitions */

        protected DeviceCommand _ProfilesMap;
        /// <summary>
        /// Completes the profile map exchange. After _ProfilesMap is executed, this waits for the
        /// PROFILE_MAP_LOAD_COMPLETE echo, and the map arrives as its result.
        /// </summary>
        protected DeviceFunction<Dictionary<string, string>, string> _EchoLoadProfileMapComplete;
        protected DeviceFunction<SmartFiberFile, string> _ProfileGet;
        protected DeviceFunction<SmartFiberFileStatus, string> _ProfileDelete;
        protected DeviceFunction<StoreFileStatus, string> _ProfilePut;
        protected ReadOnlyDeviceProperty<int> _ProfileCount;
        protected ReadOnlyDeviceProperty<ImageStoreInfo> _ImportCount;
        protected DeviceFunction<SmartFiberFile> _ImportDirectory;
        protected DeviceFunction<ImportedImagePackage, string> _ImportGet;
        protected DeviceFunction<SmartFiberFileStatus, string> _ImportDelete;
        protected DeviceFunction<SmartFiberFile> _ImportGroupDirectory;
        protected DeviceFunction<bool> _ImportLock;
        protected DeviceFunction<bool> _ImportUnlock;
        /// <summary>
        /// Same echo pattern for imports. After _ImportGet is executed, waiting for
        /// IMPORT_FILE_COMPLETE yields the imported package.
        /// </summary>
        protected DeviceFunction<ImportedImagePackage, string> _EchoLoadImportFileComplete;
        protected DeviceFunction<DateTime, string> _EchoSyncDateTimeComplete;
        protected DeviceFunction<TinyInfo, string> _TinyCommand;
        protected DeviceFunction<bool, string> _SaveUpload;
        protected DeviceFunction<bool, string> _SaveBitmaps;
        protected DeviceFunction<bool, string> _SaveFonts;
        protected DeviceFunction<bool, string> _SaveStrings;
        protected DeviceFunction<bool, string> _SaveBootBin;
        private DeviceFunction<StoredOPMData, string> _LoadOPMData;
        private DeviceFunction<bool, string> _DeleteOPMData;
        private ReadOnlyDeviceProperty<DateTime> _OPMCalExpDate;
        private bool _ignoreOPM;
        private bool _ignorePCM;
        private DeviceFunction<SmartFiberFile, string> _fileGetCmd;
        /// <summary>
        /// Its MessageReceived handler forwards each SaveFinished message as the public
        /// ImageSaveFinished event.
        /// </summary>
        private DeviceEvent _saveFinishedEvent;
        private ReadOnlyDeviceProperty<int?> _batteryLevelPercent;
        private ReadOnlyDeviceProperty<double?> _batteryLevelVolts;
        private ReadOnlyDeviceProperty<BatteryChargeState?> _batteryChargeState;
        private ReadOnlyDeviceProperty<BatteryHealth?> _batteryHealth;
        private DeviceProperty<AutoOffTime?> _autoOffOnBatteryProp;
        private DeviceProperty<AutoOffTime?> _autoOffOnPowerProp;
        private DeviceProperty<AutoOffTime?> _screensaverOnBatteryProp;
        private DeviceProperty<AutoOffTime?> _screensaverOnPowerProp;
        private ReadOnlyDeviceProperty<bool> _isOPMConnected;
        #endregion
        #region Constructor
        /// <summary>
        /// Construction already talks to the device. It registers every message object, calls
        /// Connect and TryUnlock, stops video frame processing, hooks the heartbeat events, sends a
        /// family-specific video-off command and requests status, so a host exists only in a
        /// connected state.
        /// </summary>
        public OrcaHandsetDevHost(SCFDeviceInterfaceBase deviceInterface)
            : base(deviceInterface)
        {
            //Register Response Messages
            _DirectoryListing = new DeviceFunction<List<string>, string>("DirectoryListing", _deviceInterface);

            _Language = new DeviceProperty<CultureInfo>("Language", "Language", _deviceInterface, _abortAllWaitingHandle);
            _DateTime = new DeviceProperty<DateTime>("DateTime", "DateTime", _deviceInterface, _abortAllWaitingHandle);
            _needsUpdate = new ReadOnlyDeviceProperty<bool>("NeedsUpdate", "NeedsUpdate", _deviceInterface, _abortAllWaitingHandle);
            _needsWifiUpdate = new ReadOnlyDeviceProperty<bool>("NeedsWifiUpdate", "NeedsWifiUpdate", _deviceInterface, _abortAllWaitingHandle);            
            _CreateDirectory = new DeviceFunction<bool, string>("CreateDirectory", _deviceInterface, _abortAllWaitingHandle);
            _DeleteFileDir = new DeviceFunction<bool, string>("DeleteFileDir", _deviceInterface, _abortAllWaitingHandle);
            _UpdateInProgress = new DeviceProperty<bool>("UpdateInProgress", "UpdateInProgress", _deviceInterface, _abortAllWaitingHandle);
            _updateWifi = new DeviceFunction<int>("UpdateWifi", _deviceInterface, _abortAllWaitingHandle);
            _requestStatus = new DeviceCommand("Status", _deviceInterface);

            // Registration is a separate step from construction. _ProfilesMap and _requestStatus
            // are created but not registered, and they are only ever used directly through
            // Execute.
            RegisterMember(_updateWifi);
            RegisterMember(_DirectoryListing);
            RegisterMember(_UpdateInProgress);
            RegisterMember(_DeleteFileDir);
            RegisterMember(_CreateDirectory);
            RegisterMember(_needsUpdate);
            RegisterMember(_needsWifiUpdate);
            RegisterMember(_DateTime);
            RegisterMember(_Language);

            //OPM calibration exp date
            _OPMCalExpDate = new ReadOnlyDeviceProperty<DateTime>("OPMCalExpDate", "OPMCalExpDate", _deviceInterface);
            RegisterMember(_OPMCalExpDate);

            //Register Instrument Command(s)
            _TinyCommand = new DeviceFunction<TinyInfo, string>("TinyCommand", _deviceInterface, _abortAllWaitingHandle);
            RegisterMember(_TinyCommand);

            /* Authentic Fiber Orca */

            //Register Device Properties
            _usbAppState = new DeviceProperty<USBAppState>("USBAppState", "USBAppState", deviceInterface, _abortAllWaitingHandle);
            RegisterMember(_usbAppState);

            _appState = new DeviceProperty<AppState>("AppState", "AppState", deviceInterface, _abortAllWaitingHandle);
            RegisterMember(_appState);

            _OPMType = new DeviceProperty<OPMType>("OPMType", "OPMType", deviceInterface, _abortAllWaitingHandle);
            RegisterMember(_OPMType);

            // Sends the profile map request itself; the reply is collected by
            // _EchoLoadProfileMapComplete, as LoadProfileMap shows.
            _ProfilesMap = new DeviceCommand("ProfilesMap", _deviceInterface, _abortAllWaitingHandle);

            _EchoLoadProfileMapComplete = new DeviceFunction<Dictionary<string, string>, string>("EchoLoadProfileMapComplete", _deviceInterface, _abortAllWaitingHandle);
            _ProfileGet = new DeviceFunction<SmartFiberFile, string>("ProfileGet", _deviceInterface, _abortAllWaitingHandle);
            _ProfilePut = new DeviceFunction<StoreFileStatus, string>("ProfilePut", _deviceInterface, _abortAllWaitingHandle);
            _ProfileDelete = new DeviceFunction<SmartFiberFileStatus, string>("ProfileDelete", _deviceInterface, _abortAllWaitingHandle);
            _ProfileCount = new ReadOnlyDeviceProperty<int>("ProfileCount", "ProfileCount", _deviceInterface, _abortAllWaitingHandle);

            RegisterMember(_ProfileCount);
            RegisterMember(_ProfileDelete);
            RegisterMember(_ProfilePut);
            RegisterMember(_ProfileGet);
            RegisterMember(_EchoLoadProfileMapComplete);

            /* Image Import File commands */
            _ImportCount = new ReadOnlyDeviceProperty<ImageStoreInfo>("ImportCount", "ImportCount", _deviceInterface, _abortAllWaitingHandle);
            _ImportDirectory = new DeviceFunction<SmartFiberFile>("ImportDirectory", _deviceInterface, _abortAllWaitingHandle);
            _ImportGet = new DeviceFunction<ImportedImagePackage, string>("ImportGet", _deviceInterface, _abortAllWaitingHandle);
            _ImportDelete = new DeviceFunction<SmartFiberFileStatus, string>("ImportDelete", _deviceInterface, _abortAllWaitingHandle);
            _ImportGroupDirectory = new DeviceFunction<SmartFiberFile>("ImportGroupDirectory", _deviceInterface, _abortAllWaitingHandle);
            _ImportLock = new DeviceFunction<bool>("ImportLock", _deviceInterface, _abortAllWaitingHandle);
            _ImportUnlock = new DeviceFunction<bool>("ImportUnlock", _deviceInterface, _abortAllWaitingHandle);
            _EchoLoadImportFileComplete = new DeviceFunction<ImportedImagePackage, string>("EchoLoadImportFileComplete", _deviceInterface, _abortAllWaitingHandle);
            // Unlike the other import members, this one gets no abort handle.
            _EchoSyncDateTimeComplete = new DeviceFunction<DateTime, string>("EchoSyncDateTimeComplete", _deviceInterface);

            RegisterMember(_EchoSyncDateTimeComplete);
            RegisterMember(_EchoLoadImportFileComplete);
            RegisterMember(_ImportDirectory);
            RegisterMember(_ImportGet);
            RegisterMember(_ImportDelete);
            RegisterMember(_ImportCount);
            RegisterMember(_ImportGroupDirectory);
            RegisterMember(_ImportLock);
            RegisterMember(_ImportUnlock);


            /* Saving support files */
            _SaveUpload = new DeviceFunction<bool, string>("SaveUpload", _deviceInterface, _abortAllWaitingHandle);
            _SaveBitmaps = new DeviceFunction<bool, string>("SaveBitmaps", _deviceInterface, _abortAllWaitingHandle);
            _SaveFonts = new DeviceFunction<bool, string>("SaveFonts", _deviceInterface, _abortAllWaitingHandle);
            _SaveStrings = new DeviceFunction<bool, string>("SaveStrings", _deviceInterface, _abortAllWaitingHandle);
            _SaveBootBin = new DeviceFunction<bool, string>("SaveBootBin", _deviceInterface, _abortAllWaitingHandle);

            RegisterMember(_SaveBootBin);
            RegisterMember(_SaveStrings);
            RegisterMember(_SaveBitmaps);
            RegisterMember(_SaveFonts);
            RegisterMember(_SaveUpload);

            _LoadOPMData = new DeviceFunction<StoredOPMData,string>("LoadOPMData", _deviceInterface);
            _DeleteOPMData = new DeviceFunction<bool,string>("DeleteOPMData", _deviceInterface);

            RegisterMember(_DeleteOPMData);
            RegisterMember(_LoadOPMData);

            _fileGetCmd = new DeviceFunction<SmartFiberFile, string>("FileGet", _deviceInterface);
            RegisterMember(_fileGetCmd);

            // A DeviceEvent has no reply of its own; subscribing before registration makes sure
            // the handler is attached before any SaveFinished message can be routed to it.
            _saveFinishedEvent = new DeviceEvent("SaveFinished");
            _saveFinishedEvent.MessageReceived += saveFinishedEvent_MessageReceived;
            RegisterMember(_saveFinishedEvent);

            // From here the two name arguments differ, for example BatteryLevelPercent against
            // BatteryLevel and AutoOffOnBattery against AutoOff_OnBattery, so renaming either side
            // changes what the property is bound to.
            _batteryLevelPercent = new ReadOnlyDeviceProperty<int?>("BatteryLevelPercent", "BatteryLevel", _deviceInterface,
                _abortAllWaitingHandle);
            _batteryLevelVolts = new ReadOnlyDeviceProperty<double?>("BatteryLevelVolts", "BatteryLevelVolts", 
                _deviceInterface, _abortAllWaitingHandle);
            _batteryChargeState = new ReadOnlyDeviceProperty<BatteryChargeState?>("BatteryChargeState", "BatteryChargeState",
                _deviceInterface, _abortAllWaitingHandle);
            _batteryHealth = new ReadOnlyDeviceProperty<BatteryHealth?>("BatteryHealtH", "BatteryHealth", _deviceInterface,
                _abortAllWaitingHandle);
            _autoOffOnBatteryProp = new DeviceProperty<AutoOffTime?>("AutoOffOnBattery",
                "AutoOff_OnBattery", _deviceInterface, _abortAllWaitingHandle);
            _autoOffOnPowerProp = new DeviceProperty<AutoOffTime?>("AutoOffOnPower",
                "AutoOff_OnPower", _deviceInterface, _abortAllWaitingHandle);
            _screensaverOnBatteryProp = new DeviceProperty<AutoOffTime?>("ScreensaverOnBattery",
                "Screensaver_OnBattery", _deviceInterface, _abortAllWaitingHandle);
            _screensaverOnPowerProp = new DeviceProperty<AutoOffTime?>("ScreensaverOnPower",
                "Screensaver_OnPower", _deviceInterface, _abortAllWaitingHandle);
            _isOPMConnected = new ReadOnlyDeviceProperty<bool>("IsOPMConnected", "IsOPMConnected", 
                   _deviceInterface, _abortAllWaitingHandle);

            RegisterMember(_batteryLevelPercent);
            RegisterMember(_batteryLevelVolts);
            RegisterMember(_batteryChargeState);
            RegisterMember(_batteryHealth);
            RegisterMember(_autoOffOnBatteryProp);
            RegisterMember(_autoOffOnPowerProp);
            RegisterMember(_screensaverOnBatteryProp);
            RegisterMember(_screensaverOnPowerProp);
            RegisterMember(_isOPMConnected);

            // Everything from here on exchanges messages with the device, so it runs only after
            // all members above exist.
            Connect();

            TryUnlock();

            // The heartbeat handlers run on the interface's thread and read the busy flags
            // declared below.
            _scfDevInterface.ProcessVideoFrames = false;
            _scfDevInterface.LostHeartbeat += scfDevInterface_LostHeartbeat;
            _scfDevInterface.RegainedHeartbeat += scfDevInterface_RegainedHeartbeat;

            // HD and Dolphin families stop video with a message filter command; every other family
            // receives VID OFF.
            if(_deviceFamily == DeviceFamily.HD || _deviceFamily == DeviceFamily.Dolphin)
            {
                SendCommand("MsgFilter V UW Off");
            }
            else
            {
                SendCommand("VID OFF");
            }

            // The status request is sent and then an echo of STATUS with a 500 ms argument.
            // Neither result is checked, so construction continues whatever the reply.
            _requestStatus.Execute();
            _echoCommand.Execute("STATUS", 500);
        }
        #endregion

        /// <summary>
        /// While true, the heartbeat handler cancels every lost-heartbeat event. ImportDelete sets
        /// it for its whole call and clears it again in a finally block.
        /// </summary>
        public bool HostBusy { get; set; }

        #region SCF Methods

        /// <summary>
        /// Set only after a successful UpdateFirmwarePart2 and never cleared in this class, so from
        /// then on NeedsUpdate returns false for the life of this host.
        /// </summary>
        bool _firmwareUpdatePerformed = false;
        /// <summary>
        /// Version of the package most recently flashed successfully. SetEnabledLanguages uses it
        /// to decide whether languages can still be configured while the device runs older
        /// firmware.
        /// </summary>
        Version _newFWVerAfterReboot = null;

        /// <summary>
        /// These three fields are written by the calling thread and read on the heartbeat thread.
        /// </summary>
        bool _isUpdatingFirmware = false;
        private bool _isImporting = false;
        int _lostHeartbeatCount = 0;
        
        /// <summary>
        /// Setting e.Cancel keeps the lost heartbeat from ending the connection. During a firmware
        /// update every loss is cancelled, and the counter is left untouched.
        /// </summary>
        void scfDevInterface_LostHeartbeat(object sender, CancelEventArgs e)
        {
            //We are on another thread here..careful with what you do!
            if(_isUpdatingFirmware)
            {
                e.Cancel = true;
                return;
            }
            //Check to see if we are still busy. If yes, we don't want to cancel
            //the watchdog, because it sends the heartbeat response, and it'll
            //kill the connection, and we'll never get a response.
            //So ignore the first few heartbeats, and if we still haven't gotten
            //a response after that, then just go ahead and cancel the heartbeat
            //It may just just be a really long response.
            if (_isImporting && _lostHeartbeatCount < 4 || HostBusy)
            {
                e.Cancel = true;
            }
            // Counts every loss outside a firmware update, cancelled or not. It is reset by
            // RegainedHeartbeat and by the import methods before and after their requests.
            _lostHeartbeatCount++;
        }

        void scfDevInterface_RegainedHeartbeat(object sender, EventArgs e)
        {
            _lostHeartbeatCount = 0;
        }
        
        /// <summary>
        /// Sends GET and waits up to LoadDataTimeout, which is 10 s. The success flag is not
        /// checked, and a null result is replaced by an empty StoredOPMData, so the method never
        /// returns null.
        /// </summary>
        public StoredOPMData LoadOPMData()
        {
            StoredOPMData ret;
            _LoadOPMData.ExecuteAndWait(LoadDataTimeout, out ret, "GET");

            if (ret == null)
            {
                ret = new StoredOPMData();
            }

            return ret;
        }

        /// <summary>
        /// Asks the device only until a value has been received; after that the stored value is
        /// returned. If the first request fails, the getter returns whatever GetValue wrote to ret.
        /// </summary>
        public DateTime OPMCalExpDate
        {
            get
            {
                if (!_OPMCalExpDate.ValueInitialized)
                {
                    DateTime ret;
                    _OPMCalExpDate.GetValue(COMMAND_TIMEOUT, out ret);
                    return ret;
                }

                return _OPMCalExpDate.Value;
            }
        }

        /// <summary>
        /// The success flag from ExecuteAndWait is not checked. The returned bool is whatever the
        /// function wrote to ret, since the out argument replaces the initial false.
        /// </summary>
        public bool DeleteOPMData()
        {
            bool ret = false;

            _DeleteOPMData.ExecuteAndWait(DeleteDataTimeout, out ret, "DEL");

            return ret;
        }

        /// <summary>
        /// The getter asks the device only until a value is known. The setter writes with the 500
        /// ms command timeout and does not report failure. UpdateFirmwarePart2 sets it to true at
        /// its start and clears it only on success.
        /// </summary>
        public bool UpdateInProgress
        {
            get
            {
                if(_UpdateInProgress.ValueInitialized)
                {
                    return _UpdateInProgress.Value;
                }
                else
                {
                    bool val;
                    _UpdateInProgress.GetValue(COMMAND_TIMEOUT, out val);
                    return val;
                }
            }
            set
            {
                _UpdateInProgress.SetValue(COMMAND_TIMEOUT, value);
            }
        }

        /// <summary>
        /// Never sends a request; it is false until the device has reported a value and that value
        /// is true.
        /// </summary>
        public bool NeedsWifiUpdate
        {
            get { return _needsWifiUpdate.ValueInitialized && _needsWifiUpdate.Value; }
        }

        public bool NeedsUpdate
        {
            get
            {
                if (_firmwareUpdatePerformed)
                    return false; //this will make the Update Firmware screen enter part2 upload.
                //We'll set false, because a reboot will set it to the desired value

                return _needsUpdate.ValueInitialized && _needsUpdate.Value;
            }
        }

        /// <summary>
        /// Sends VERSION and returns true only when the call succeeded and the returned TinyInfo
        /// carried a non-null Version.
        /// </summary>
        public bool GetTinyVersion(out Version version)
        {
            version = null;
            TinyInfo ret;

            if (_TinyCommand.ExecuteAndWait(COMMAND_TIMEOUT, out ret, "VERSION"))
            {
                version = ret.Version;
            }

            return (version != null);
        }

        /// <summary>
        /// The return value says whether the device answered within 500 ms; the out result is the
        /// device's own answer.
        /// </summary>
        public bool CreateDirectory(out bool result, string folder)
        {
            return _CreateDirectory.ExecuteAndWait(COMMAND_TIMEOUT, out result, folder);
        }


        public bool DeleteFileorDirectory(out bool result, string path)
        {
            return _DeleteFileDir.ExecuteAndWait(COMMAND_TIMEOUT, out result, path);
        }
        /// <summary>
        /// Same as the overload above, but with a caller-chosen timeout for deletes that take
        /// longer than 500 ms.
        /// </summary>
        public bool DeleteFileorDirectory(out bool result, string path, int timeout)
        {
            return _DeleteFileDir.ExecuteAndWait(timeout, out result, path);
        }

        /// <summary>
        /// Waits up to IMPORT_DELETE_TIMEOUT, which is 60 s. The out value is the integer the
        /// device returns.
        /// </summary>
        public bool UpdateWifi(out int result)
        {
            return _updateWifi.ExecuteAndWait(IMPORT_DELETE_TIMEOUT, out result);
        }

        /// <summary>
        /// Waits 5 s and returns the result without checking whether the call succeeded.
        /// </summary>
        public SmartFiberFile GetFile(string path)
        {
            SmartFiberFile result;

            _fileGetCmd.ExecuteAndWait(5000, out result, path);

            return result;
        }


        /// <summary>
        /// Returns an empty list rather than null when no listing arrives, so callers can iterate
        /// it directly.
        /// </summary>
        public IList<string> GetDirectoryListing(string path)
        {
            List<string> ret;
            _DirectoryListing.ExecuteAndWait(5000, out ret, path);

            if (ret != null)
            {
                for (int i = 0; i < ret.Count; ++i)
                {
                    //strip off file or dir size if provided
                    ret[i] = Regex.Replace(ret[i], @"\s[0-9]+$", "");
                }
            }

            return ret ?? new List<string>();
        }

        /// <summary>
        /// Once a listing has succeeded, later calls return a copy of the cache and true without
        /// asking the device. A successful but empty listing is cached as well.
        /// </summary>
        public bool GetAvailableLanguages(out IList<CultureInfo> availableLangs)
        {
            if (_availableLangs != null)
            {
                availableLangs = _availableLangs.ToList();
                return true;
            }

            availableLangs = new List<CultureInfo>();

            List<string> ret;
            // Uses _DirectoryListing directly, so these entries keep any size suffix that
            // GetDirectoryListing would have stripped.
            var success = _DirectoryListing.ExecuteAndWait(5000, out ret, "LANGUAGE");

            if (success)
            {
                foreach (var langCode in ret)
                {
                    // The segment after the first '/' is taken as the culture name. For example,
                    // "LANGUAGE/FR-FR" gives parts[1] = "FR-FR". Entries without a '/' are
                    // skipped.
                    var parts = langCode.Split('/');
                    if (parts.Length > 1)
                    {
                        try
                        {
                            var locale = new CultureInfo(parts[1]);
                            availableLangs.Add(locale);
                        }
                        catch(CultureNotFoundException e)
                        {
                            Logger.Warn(String.Format("Invalid language code on device: {0}", 
                                parts[1]), e);
                        }
                    }
                }
                _availableLangs = availableLangs;
            }


            return success;
        }

        /// <summary>
        /// Firmware threshold checked before any LANGUAGEPACK query or write. Families other than
        /// Dolphin and HD get 99.9, so their firmware counts as below the threshold unless it
        /// reaches that version.
        /// </summary>
        public Version LanguageEnablingVersion
        {
            get
            {
                if (DeviceFamily == DeviceFamily.Dolphin) return new Version("1.3.1715.3206");
                if (DeviceFamily == DeviceFamily.HD) return new Version("2.2.956.3364");
                return new Version("99.9");
            }
        }



        /// <summary>
        /// The enabled languages are the device's LANGUAGEPACK VALUE replies that also appear in
        /// the available list, so that list is loaded first when it is missing.
        /// </summary>
        public bool GetEnabledLanguages(out IList<CultureInfo> enabledLangs)
        {
            if (_enabledLangs != null)
            {
                enabledLangs = _enabledLangs.ToList();
                return true;
            }

            enabledLangs = new List<CultureInfo>();
            SCFMultiPartResponse rsp;


            if (_availableLangs == null)
            {
                IList<CultureInfo> availableLangs;
                GetAvailableLanguages(out availableLangs);

                // Returns false, with an empty out list, when the available languages could not be
                // read.
                if (_availableLangs == null) return false;
            }

            // Cached before it is filled. The list object is shared, so entries added below still
            // show up in the cache. A timeout clears the cache again, so the next call asks the
            // device.
            _enabledLangs = enabledLangs;

            // On firmware below the threshold the device is not asked, and every available
            // language counts as enabled.
            if (FirmwareVersion < LanguageEnablingVersion)
            {
                ((List<CultureInfo>)enabledLangs).AddRange(_availableLangs);
                return true;
            }

            // Sends LANGUAGEPACK and collects replies until LANGUAGEPACK_COMPLETE or 5 s. Only
            // replies whose third command part is VALUE carry a language code.
            rsp = SendAndReceiveMultiPart("LANGUAGEPACK", "LANGUAGEPACK", "LANGUAGEPACK_COMPLETE", 5000);
            if (!rsp.TimedOut)
            {
                var langLines = new List<string>();
                foreach (var resp in rsp.Responses)
                {
                    if (resp.CmdParts.Length > 2 && resp.CmdParts[2] == "VALUE")
                    {
                        langLines.Add(resp.Response);
                    }
                }
                // Duplicates are removed and the codes sorted before parsing, so the enabled list
                // has a stable order whatever order the replies came in.
                foreach (string s in langLines
                    .Distinct()
                        .OrderBy(s => s))
                {
                    try
                    {
                        var locale = new CultureInfo(s);
                        // Codes that parse but are not in the available list are dropped silently;
                        // codes that fail to parse are logged and skipped.
                        if (_availableLangs.Contains(locale)) enabledLangs.Add(locale);
                    }
                    catch (CultureNotFoundException)
                    {
                        Logger.Warn(string.Format("{0} is not a valid language code", s));
                    }
                }
                return true;
            }
            // On timeout the cache is cleared and false returned; the out list is still the empty
            // list created above.
            _enabledLangs = null;
            return false;
        }

        /// <summary>
        /// Writes up to 11 language slots to the device, either as individual LANGUAGEPACK commands
        /// or, while a newer firmware is still pending, as an uploaded LANGUAGE.TXT file.
        /// </summary>
        public void SetEnabledLanguages(IList<CultureInfo> enabledLangs)
        {
            var minFwVer = LanguageEnablingVersion;
            // Does nothing when the running firmware is below the threshold and no successful
            // update has recorded a version at or above it.
            if (FirmwareVersion < minFwVer && (_newFWVerAfterReboot == null || _newFWVerAfterReboot < minFwVer)) return;

            // Rebinding the parameter leaves the caller's list unchanged. Duplicates are removed,
            // the list is ordered by culture name and cut to 11; for example, 13 selections keep
            // the first 11 by name.
            enabledLangs = enabledLangs.Distinct().OrderBy(ci => ci.Name).Take(11).ToList();

            var cmds = new List<string>();
            // Each slot i gets four commands: ACTIVE ON; NAME with the first word of the display
            // name ("German (Germany)" gives "German"); VALUE with the upper-cased name ("de-DE"
            // gives "DE-DE"); and SORTINDEX i.
            for (int i = 0; i < enabledLangs.Count; i++)
            {
                cmds.Add(String.Format("LANGUAGEPACK {0} ACTIVE ON", i));
                cmds.Add(String.Format("LANGUAGEPACK {0} NAME {1}", i, enabledLangs[i].DisplayName.Split(' ').First()));
                cmds.Add(String.Format("LANGUAGEPACK {0} VALUE {1}", i, enabledLangs[i].Name.ToUpperInvariant()));
                cmds.Add(String.Format("LANGUAGEPACK {0} SORTINDEX {0}", i));
            }
            // The remaining slots up to index 10 are turned off. For example, with 3 languages,
            // slots 3 to 10 each receive ACTIVE OFF.
            for (int i = enabledLangs.Count; i < 11; i++)
            {
                cmds.Add(String.Format("LANGUAGEPACK {0} ACTIVE OFF", i));
            }

            // The device still runs old firmware but the flashed package meets the threshold, so
            // the commands are joined with CRLF and saved as LANGUAGE.TXT instead of being sent
            // directly.
            if (FirmwareVersion < minFwVer && _newFWVerAfterReboot != null && _newFWVerAfterReboot >= minFwVer)
            {
                var langFileData = String.Join("\r\n", cmds);
                var langFile = new SmartFiberFile("LANGUAGE.TXT", Encoding.UTF8.GetBytes(langFileData));
                SaveUpload(langFile, "LANGUAGE.TXT");
            }
            else
            {
                foreach (var cmd in cmds)
                {
                    SendCommand(cmd);
                }
            }

            // The cache holds the trimmed and sorted list, not the caller's original.
            _enabledLangs = enabledLangs;
        }

        /// <summary>
        /// Reads with a 1 s timeout and writes with 5 s; both return whether the device answered.
        /// </summary>
        public bool GetSelectedLanguage(out CultureInfo language)
        {
            return _Language.GetValue(1000, out language);
        }

        public bool SetSelectedLanguage(CultureInfo locale)
        {
            return _Language.SetValue(5000, locale);
        }

        /// <summary>
        /// HD and Dolphin devices always report NONE and ignore writes. Other families use the
        /// stored value once it has been received, and ask the device before that.
        /// </summary>
        public USBAppState USBAppState
        {
            get
            {
                var ret = USBAppState.NONE;

                if (_deviceFamily == DeviceFamily.HD || _deviceFamily == DeviceFamily.Dolphin)
                {
                    return ret; 
                }

                if (_usbAppState.ValueInitialized)
                {
                    ret = _usbAppState.Value;
                }
                else
                {
                    GetUSBAppState(out ret);
                }

                return ret;
            }
            set
            {
                if(_deviceFamily == DeviceFamily.HD || _deviceFamily == DeviceFamily.Dolphin)
                {
                        return;
                }

                _usbAppState.SetValue(COMMAND_TIMEOUT, value);
            }
        }

        public bool GetUSBAppState(out USBAppState val)
        {
            return _usbAppState.GetValue(COMMAND_TIMEOUT, out val);
        }

        /// <summary>
        /// The reverse of USBAppState: only HD and Dolphin report a real value, and every other
        /// family gets NONE.
        /// </summary>
        public AppState AppState
        {
            get
            {
                var ret = AppState.NONE;

                if (_deviceFamily != DeviceFamily.HD && _deviceFamily != DeviceFamily.Dolphin)
                {
                    return ret; 
                }

                // At or below 1.3.556.2723 the device is never asked, and PCM is returned.
                if (FirmwareVersion <= new Version(1, 3, 556, 2723))
                {
                    //earlier firmware did not support QC mode. Hard-code it to PCM.
                    ret = AppState.PCM;
                }
                else if (_appState.ValueInitialized)
                {
                    ret = _appState.Value;
                }
                else
                {
                    _appState.GetValue(COMMAND_TIMEOUT, out ret);
                }

                return ret;
            }
            set
            {
                // Dolphin devices are written on any firmware. HD devices are written only above
                // 1.3.556.2723, the same boundary the getter uses for its hard-coded PCM.
                if(_deviceFamily == DeviceFamily.Dolphin ||
                    (_deviceFamily == DeviceFamily.HD && FirmwareVersion > new Version(1, 3, 556, 2723)))
                {
                    _appState.SetValue(COMMAND_TIMEOUT, value);
                }
            }
        }

        /// <summary>
        /// The value is read once and the cached value is used after that.
        /// </summary>
        public bool IsOPMConnected
        {
            get
            {
                bool ret;
                // A failed first request returns whatever GetValue wrote to ret.
                if(!_isOPMConnected.ValueInitialized)
                {
                    _isOPMConnected.GetValue(COMMAND_TIMEOUT, out ret);
                }
                else
                {
                    ret = _isOPMConnected.Value;
                }
                return ret;
            }
        }

        /// <summary>
        /// The getter asks the device only until a value is known. The setter and SetOPMType send
        /// the same write; only SetOPMType reports whether it succeeded.
        /// </summary>
        public OPMType OPMType
        {
            get
            {
                var ret = OPMType.NONE;

                if (_OPMType.ValueInitialized)
                {
                    ret = _OPMType.Value;
                }
                else
                {
                    GetOPMType(out ret);
                }

                return ret;
            }
            set
            {
                _OPMType.SetValue(COMMAND_TIMEOUT, value);
            }
        }

        public bool SetOPMType(OPMType val)
        {
            return _OPMType.SetValue(COMMAND_TIMEOUT, val);
        }

        public bool GetOPMType(out OPMType val)
        {
            return _OPMType.GetValue(COMMAND_TIMEOUT, out val);
        }

        /// <summary>
        /// Always asks the device, with no cache. On failure the error is logged, and the value
        /// returned is whatever GetValue wrote, not necessarily DateTime.MinValue.
        /// </summary>
        public DateTime GetCurrentDateTime()
        {
            var ret = DateTime.MinValue;

            if (!_DateTime.GetValue(COMMAND_TIMEOUT, out ret))
            {
                _Logger.Error("Error retrieving DateTime from device");
            }

            return ret;
        }

        /// <summary>
        /// Pushes the PC clock to the device, then waits up to 20 s for the SYNC_DATETIME_COMPLETE
        /// echo. A missing echo is only logged.
        /// </summary>
        public void SyncDateTime()
        {
            var ret = DateTime.MinValue;
            // These families set the clock one field at a time: seconds, minutes, hour, year,
            // month, day. Each command is followed by a 1.2 s pause, so the whole sequence takes
            // about 7.2 s before the echo wait.
            if (DeviceFamily == DeviceFamily.Jaguar || DeviceFamily == DeviceFamily.HD || DeviceFamily == DeviceFamily.Dolphin)
            {
                var sleepTime = 1200;
                // Each field reads DateTime.Now when its own command is built, so the six values
                // come from six moments about 1.2 s apart.
                _AdHocCommand.Execute(string.Format("{0} SEC {1}\r", "RTC",
                    System.DateTime.Now.Second));
                System.Threading.Thread.Sleep(sleepTime);
                _AdHocCommand.Execute(string.Format("{0} MIN {1}\r", "RTC",
                    System.DateTime.Now.Minute));
                System.Threading.Thread.Sleep(sleepTime);
                _AdHocCommand.Execute(string.Format("{0} HOUR {1}\r", "RTC",
                    System.DateTime.Now.Hour));
                System.Threading.Thread.Sleep(sleepTime);
                _AdHocCommand.Execute(string.Format("{0} YEAR {1}\r", "RTC",
                    System.DateTime.Now.Year));
                System.Threading.Thread.Sleep(sleepTime);
                _AdHocCommand.Execute(string.Format("{0} MONTH {1}\r", "RTC",
                    System.DateTime.Now.Month));
                System.Threading.Thread.Sleep(sleepTime);
                _AdHocCommand.Execute(string.Format("{0} DAY {1}\r", "RTC",
                    System.DateTime.Now.Day));
                System.Threading.Thread.Sleep(sleepTime);
                if (!_EchoSyncDateTimeComplete.ExecuteAndWait(DEFAULT_IMPORT_TIMEOUT, out ret, "SYNC_DATETIME_COMPLETE"))
                {
                    _Logger.Warn("Failed to sync dateTime with device device");
                }
                return;
            }
            // Other families set the clock with a single DateTime property write and then wait for
            // the same echo.
            _DateTime.RequestSetValue(System.DateTime.Now);        

            if (!_EchoSyncDateTimeComplete.ExecuteAndWait(DEFAULT_IMPORT_TIMEOUT, out ret, "SYNC_DATETIME_COMPLETE"))
            {
                _Logger.Warn("Failed to sync dateTime with device device");
            }
        }

        /// <summary>
        /// Flashes the hex file, sending boot.bin first on older firmware. _isUpdatingFirmware
        /// stays true throughout, so the heartbeat handler cancels every lost heartbeat during the
        /// transfer.
        /// </summary>
        public FirmwareResult UpdateFirmware(Version currentVersion, ISCFFirmwarePackage firmwarePackage)
        {
            _isUpdatingFirmware = true;
            if (SCFUtils.IsOrca(DeviceType))
            {
                // On Orca devices the BACKUP folder is deleted and created again, once as "BACKUP"
                // and once as "BACKUP/". Each failure is only logged and does not stop the update.
                bool backupFolderResult;
                if (!DeleteFileorDirectory(out backupFolderResult, "BACKUP"))
                {
                    Logger.Warn("Unable to delete Backup folder on OLP-82");
                }
                if (!CreateDirectory(out backupFolderResult, "BACKUP"))
                {
                    Logger.Warn("Unable to create Backup folder on OLP-82");
                }
                if (!CreateDirectory(out backupFolderResult, "BACKUP/"))
                {
                    Logger.Warn("Unable to create Backup folder on OLP-82");
                }
            }
            FirmwareResult firmwareResult = FirmwareResult.FirmwareNotFound;

            if (currentVersion.Build < 870 && SCFUtils.IsOrca(DeviceType) ||
                (currentVersion <= new Version(1,3,1132,2932) && SCFUtils.IsSturgeon(DeviceType)))
            {
                SmartFiberFile bootbin = new SmartFiberFile("BOOT.BIN", firmwarePackage.GetComponent("boot.bin"));
                if (!SaveBootBin(bootbin))
                {
                     // The hex is then not sent, so the boot file failure is what is returned.
                     firmwareResult = FirmwareResult.BootFileFailure;
                }
            }

            byte[] hex = firmwarePackage.GetHex();
            // If the package has no hex and boot.bin did not fail, the result stays
            // FirmwareNotFound.
            if (hex != null && firmwareResult != FirmwareResult.BootFileFailure)
            {
                // Calls the byte-array overload, which transfers the hex itself.
                firmwareResult = UpdateFirmware(hex);
            }

            if (firmwareResult == FirmwareResult.FirmwareSuccess)
            {
                // Recorded only on success; SetEnabledLanguages reads it to treat the device as
                // already running this version.
                _newFWVerAfterReboot = firmwarePackage.Version;
            }
            _isUpdatingFirmware = false;
            return firmwareResult;
        }

        /// <summary>
        /// Only EVTARA and ATT configurations map to a file. Any other value returns
        /// SaveFileFailure.
        /// </summary>
        public FirmwareResult SetConfig(OrcaConfiguration config, ISCFFirmwarePackage firmwarePackage)
        {
            SmartFiberFile file = null;
            switch (config)
            {
                case OrcaConfiguration.EVTARA:                  
                    file = new SmartFiberFile("EVTARAConfig", firmwarePackage.GetComponent("Config_EVTARA.txt"));
                    break;
                case OrcaConfiguration.ATT:
                    file = new SmartFiberFile("ATTConfig", firmwarePackage.GetComponent("Config_ATT.txt"));
                    break;
            }
            

            // Whichever of the two configuration files was chosen, it is stored on the device as
            // CONFIG.TXT.
            if (file != null)
            {
                if (!SaveUpload(file, "CONFIG.TXT"))
                {
                    return FirmwareResult.SaveFileFailure;
                }
                return FirmwareResult.FirmwareSuccess;
            }
            
            return FirmwareResult.SaveFileFailure;
        }

        /// <summary>
        /// Deleting CONFIG.TXT restores the default configuration. Only a missing reply gives
        /// DeleteFileFailure; the device's own result bool is not checked.
        /// </summary>
        public FirmwareResult SetDefaultConfig()
        {
            bool result = true;

            if (!DeleteFileorDirectory(out result, "CONFIG.TXT"))
            {
                return FirmwareResult.DeleteFileFailure;
            }
            return FirmwareResult.FirmwareSuccess;
        }

        /// <summary>
        /// Second phase of an update. It uploads the configuration parameter files, creates the
        /// language folders, uploads each selected language pack, enables the selected languages
        /// and fixes the active language. On older Orca firmware it then flashes the firmware
        /// again.
        /// </summary>
        public FirmwareResult UpdateFirmwarePart2(Action<int> updatingLangsCallback,
            Action updatingHexCallback, Version currentVersion, ISCFFirmwarePackage firmwarePackage,
            IEnumerable<CultureInfo> selectedLanguages)
        {
            _isUpdatingFirmware = true;
            FirmwareResult firmwareResult = FirmwareResult.FirmwareSuccess;
            try
            {
                UpdateInProgress = true; //Only want to do this AFTER we upload boot.bin    

                bool result = true;

                // For these four device types a CONFIG directory is created and a parameter file
                // from the package's Config folder is uploaded. A failed upload returns
                // SaveFileFailure at once, and the finally block then leaves UpdateInProgress set.
                if (DeviceType == SCFDeviceType.HD4i || DeviceType == SCFDeviceType.HD4iP ||
                    DeviceType == SCFDeviceType.OLP_82 || DeviceType == SCFDeviceType.OLP_82P)
                {
                    CreateDirectory(out result, "CONFIG/");

                    SmartFiberFile attParamsFile = new SmartFiberFile("ATTParams", firmwarePackage.GetComponent("Config\\ATT.TXT"));

                    if (!SaveUpload(attParamsFile, "CONFIG/ATT.TXT"))
                    {
                        firmwareResult = FirmwareResult.SaveFileFailure;
                        Logger.Error("Unable to send ATT.TXT file to the device");
                        return firmwareResult;
                    }
                }
                // Every family except Dolphin receives a second parameter file in CONFIG/.
                if (DeviceFamily != DeviceFamily.Dolphin)
                {
                    SmartFiberFile evtaraParamsFile = new SmartFiberFile("EVTARAParams", firmwarePackage.GetComponent("Config\\EVTARA.TXT"));

                    if (!SaveUpload(evtaraParamsFile, "CONFIG/EVTARA.TXT"))
                    {
                        firmwareResult = FirmwareResult.SaveFileFailure;
                        Logger.Error("Unable to send EVTARA.TXT file to the device");
                        return firmwareResult;
                    }
                }
                // Starts as the installed UI culture and is replaced by the device's selected
                // language. A failed read leaves whatever GetSelectedLanguage wrote.
                var activeLang = CultureInfo.InstalledUICulture;
#pragma warning disable 612,618
                GetSelectedLanguage(out activeLang);
#pragma warning restore 612,618

                CreateDirectory(out result, "LANGUAGE/");
                foreach (var sl in selectedLanguages)
                {
                    // One folder per language, upper-cased with CHS replaced by CN. For example,
                    // "zh-CHS" becomes "LANGUAGE/ZH-CHS/", which then becomes "LANGUAGE/ZH-CN/".
                    // Folder creation results are not checked.
                    CreateDirectory(out result, String.Format("LANGUAGE/{0}/", sl.Name.ToUpper().Replace("CHS", "CN")));
                }

                Logger.Debug("Uploading languages...");
                int progress = 1;
                LanguagePackData langPack = null;
                // Device logging is paused during the bulk language upload, and switched on again
                // when a pack fails.
                SendCommand("LOG ACTIVE OFF");
                // Languages are committed one at a time. The first failure turns device logging
                // back on, clears the update flag and returns that failure, and the finally block
                // still runs.
                foreach (var language in selectedLanguages)
                {
                    Logger.Debug("Uploading language {0}...", language.Name);

                    langPack = firmwarePackage.GetLanguagePack(language);
                    firmwareResult = CommitLocalizationFiles(langPack);
                    if (firmwareResult != FirmwareResult.FirmwareSuccess)
                    {
                        SendCommand("LOG ACTIVE ON");
                        _isUpdatingFirmware = false;
                        return firmwareResult;
                    }

                    // After each language there is a 200 ms pause, then the progress callback
                    // receives 1, 2, 3 and so on. The pack reference is dropped before GC.Collect,
                    // and Application.DoEvents lets pending window messages run between languages.
                    Thread.Sleep(200);

                    Logger.Debug("Finished uploading language {0}", language.Name);
                    if (updatingLangsCallback != null)
                    {
                        updatingLangsCallback(progress++);
                    }
                    langPack = null;
                    GC.Collect();
                    Application.DoEvents();
                }
                SendCommand("LOG ACTIVE ON");
                // The enabled slots are written after all packs are on the device, so only
                // uploaded languages are switched on.
                SetEnabledLanguages(selectedLanguages.ToList());
                // If the device's current language is not among the selection, en-US is chosen
                // when it was selected; otherwise the first selected language is used.
                if (activeLang != null && !selectedLanguages.Contains(activeLang))
                {
                    if (selectedLanguages.Any(ci => ci.Name.EqualsIgnoreCase("en-US")))
                    {
                        SetSelectedLanguage(new CultureInfo("en-US"));
                    }
                    else
                    {
                        SetSelectedLanguage(selectedLanguages.First());
                    }
                }



                // The same old-Orca condition as in UpdateFirmware. Old resource files are
                // deleted, the caller is told the hex is being sent again, and the full
                // UpdateFirmware runs a second time.
                if (currentVersion.Build < 870 && SCFUtils.IsOrca(DeviceType))
                {
                    Logger.Debug("Deleting bitmaps.dat, fonts.dat, and strings.txt...");

                    DeleteFileorDirectory(out result, "bitmaps.dat");
                    DeleteFileorDirectory(out result, "fonts.dat");
                    DeleteFileorDirectory(out result, "strings.txt");

                    Logger.Debug("Re-uploading hex file...");
                    if (updatingHexCallback != null)
                    {
                        updatingHexCallback();
                    }

                    if (firmwareResult == FirmwareResult.FirmwareSuccess)
                    {
                        firmwareResult = UpdateFirmware(currentVersion, firmwarePackage);

                        // After the second flash, non-Sturgeon devices receive boot.bin once more;
                        // a failed save turns the result into BootFileFailure.
                        if (firmwareResult == FirmwareResult.FirmwareSuccess && !SCFUtils.IsSturgeon(DeviceType))
                        {
                            SmartFiberFile bootbin = new SmartFiberFile("BOOT.BIN", firmwarePackage.GetComponent("boot.bin"));
                            if (!SaveBootBin(bootbin))
                            {
                                firmwareResult = FirmwareResult.BootFileFailure;
                            }
                        }
                    }
                }
            }
            finally
            {
                // UpdateInProgress is cleared on the device only after full success; any failure
                // leaves it set. _isUpdatingFirmware is cleared on every path.
                if(firmwareResult == FirmwareResult.FirmwareSuccess)
                {
                     UpdateInProgress = false;
                     _firmwareUpdatePerformed = true;                                           
                }
                _isUpdatingFirmware = false;                
            }

            return firmwareResult;
        }

        /// <summary>
        /// Uploads one pack's fonts, then strings, then bitmaps, and stops at the first failure. A
        /// null part is skipped and does not count as a failure. Each file is saved under the
        /// pack's culture name.
        /// </summary>
        private FirmwareResult CommitLocalizationFiles(LanguagePackData langPack)
        {
            var result = FirmwareResult.FirmwareSuccess;
            bool savedBitmaps = true;
            bool savedFonts = true;

            if (langPack.Fonts != null)
            {
                SmartFiberFile fonts = new SmartFiberFile("fonts.Dat", langPack.Fonts);
                savedFonts = SaveFonts(fonts, langPack.Language.Name);

                // For fonts and bitmaps, IsConnected is checked even after a successful save, so a
                // connection lost just afterwards still reports ConnectionLost.
                if (!IsConnected)
                {
                    result = FirmwareResult.ConnectionLost;
                }
                else if (!savedFonts)
                {
                    result = FirmwareResult.FontFailure;
                }
            }

            if (langPack.Strings != null && result == FirmwareResult.FirmwareSuccess)
            {
                SmartFiberFile strings = new SmartFiberFile("Strings.Txt", langPack.Strings);
                if (!SaveStrings(strings, langPack.Language.Name))
                {
                    // After a failed strings save, the connection state decides between
                    // ConnectionLost and StringsFailure.
                    result = (IsConnected ? FirmwareResult.StringsFailure : FirmwareResult.ConnectionLost);
                }
            }

            if (langPack.Bitmaps != null && result == FirmwareResult.FirmwareSuccess)
            {
                SmartFiberFile bitmaps = new SmartFiberFile("Bitmaps.Dat", langPack.Bitmaps);
                savedBitmaps = SaveBitmaps(bitmaps, langPack.Language.Name);

                if (!IsConnected)
                {
                    result = FirmwareResult.ConnectionLost;
                }
                else if (!savedBitmaps)
                {
                    result = FirmwareResult.BitmapFailure;
                }
            }

            return result;
        }

        public FirmwareResult UpdateTiny()
        {
            //No longer in use.
            return FirmwareResult.FirmwareNotFound;
        }


        /// <summary>
        /// LoadDataTimeout and IMPORT_DELETE_TIMEOUT also serve as extra waits in GetTimeoutOffset.
        /// </summary>
        const int LoadDataTimeout = 10000;
        const int DeleteDataTimeout = 5000;
        
        private const int DEFAULT_ORCA_TIMEOUT = 500;
        /// <summary>
        /// The default for property reads and writes throughout this class: 500 ms.
        /// </summary>
        private const int COMMAND_TIMEOUT = DEFAULT_ORCA_TIMEOUT;
        private const int DEFAULT_ORCA_GETMODEL_TIMEOUT = 2500;
        private const int DEFAULT_IMPORT_TIMEOUT = 20000;
        private const int FILE_UPLOAD_TIMEOUT = 300000;//Fixed 300s Timoue value
        private const int DEFAULT_UNLOCK_TIMEOUT = 1000;

        private const int IMPORT_PACKAGE_TIMEOUT = 20000;
        private const int IMPORT_DELETE_TIMEOUT = 60000;
        private const int PROFILE_LOAD_TIMEOUT = 5000;

        /// <summary>
        /// Always asks the device, waiting up to 20 s; the result is logged at trace level on
        /// success and as a warning on failure.
        /// </summary>
        public bool GetImageStoreInfo(out ImageStoreInfo count)
        {
            var success = _ImportCount.GetValue(DEFAULT_IMPORT_TIMEOUT, out count);
            if (success)
            {
                _Logger.Trace("Import Count {0}", count);
            }
            else
            {
                _Logger.Warn("Failed to get import count from device");
            }
            return success;
        }

        /// <summary>
        /// Parses the group directory file returned by the device. On failure the out value is an
        /// empty dictionary, not null.
        /// </summary>
        public bool GetStoredGroupInfos(out Dictionary<string, StoredGroupInfo> groupInfos)
        {
            groupInfos = new Dictionary<string, StoredGroupInfo>();
            Dictionary<string, StoredGroupInfo> infos = null;

            SmartFiberFile result;
            var success = _ImportGroupDirectory.ExecuteAndWait(DEFAULT_IMPORT_TIMEOUT, out result);

            if (success)
            {
                infos = StoredGroupInfo.ParseFile(result.Data);
            }
            else
            {
                _Logger.Warn("Failed to load stored image infos from device");
            }
            if (success)
            {
                groupInfos = infos;
            }
            return success;
        }

        /// <summary>
        /// Lock and unlock each wait 1 s; the out bool is the device's answer.
        /// </summary>
        public bool LockImageStore(out bool locked)
        {
            return _ImportLock.ExecuteAndWait(DEFAULT_UNLOCK_TIMEOUT, out locked);
        }

        public bool UnlockImageStore(out bool unlocked)
        {
            return _ImportUnlock.ExecuteAndWait(DEFAULT_UNLOCK_TIMEOUT, out unlocked);
        }

        /// <summary>
        /// Chains three requests, each sent only if the previous one succeeded: store info, then
        /// group infos, then the image directory, which is parsed against those group infos.
        /// </summary>
        public bool GetStoredImageInfos(out List<StoredImageInfo> imageInfos)
        {
            var success = true;
            imageInfos = new List<StoredImageInfo>();

            ImageStoreInfo count = null;
            // The assignment inside the condition carries each step's result to the final return.
            if (success = GetImageStoreInfo(out count))
            {
                // With zero files the method returns true and an empty list without sending
                // further requests.
                if (count.FileCount > 0)
                {
                    Dictionary<string, StoredGroupInfo> groupInfos;
                    if (success = GetStoredGroupInfos(out groupInfos))
                    {
                        
                        List<StoredImageInfo> infos = null;

                        SmartFiberFile result;
                        if (success = _ImportDirectory.ExecuteAndWait(DEFAULT_IMPORT_TIMEOUT, out result))
                        {
                            infos = StoredImageInfo.ParseFile(result.Data, groupInfos);
                        }
                        else
                        {
                            _Logger.Warn("Failed to load stored image infos from device");
                        }
                        if (success)
                        {
                            imageInfos = infos;
                        }
                    }
                }
                else
                {
                    _Logger.Trace("No files to import");
                }
            }

            return success;
        }

        /// <summary>
        /// Sends the import request, then waits for the IMPORT_FILE_COMPLETE echo, which carries
        /// the package. _isImporting lets the heartbeat handler tolerate up to four lost heartbeats
        /// meanwhile.
        /// </summary>
        public bool ImportImage(string handle, out ImportedImagePackage package)
        {
            try
            {
                _lostHeartbeatCount = 0;
                _isImporting = true;
                _ImportGet.Execute(handle);

                var timeout = DEFAULT_IMPORT_TIMEOUT;
                if (ConnectionType == ConnectionType.Serial)
                {
                    // Serial links get ten times the wait: 200 s instead of 20 s.
                    timeout = timeout*10;
                }
                var success = _EchoLoadImportFileComplete.ExecuteAndWait(timeout, out package, "IMPORT_FILE_COMPLETE");

                if (!success)
                {
                    _Logger.Warn("Failed to load ImportedImagePackage with handle \"{0}\" from device", handle);
                }

                return success;
            }
            finally
            {
                // Reset in finally so that an exception cannot leave the heartbeat handler in
                // import mode.
                _lostHeartbeatCount = 0;
                _isImporting = false;
            }
        }

        /// <summary>
        /// HostBusy stays true for the whole call, so every lost heartbeat is cancelled for up to
        /// the 60 s delete timeout. The out argument replaces the initial InternalError with
        /// whatever the function writes.
        /// </summary>
        public SmartFiberFileStatus ImportDelete(string item)
        {
            var ret = SmartFiberFileStatus.InternalError;
            try
            {
                HostBusy = true;
                _isImporting = true;
                if (!_ImportDelete.ExecuteAndWait(IMPORT_DELETE_TIMEOUT, out ret, item))
                {
                    _Logger.Warn("Failed to delete item named \"{0}\" from device", item);
                }
            }
            finally
            {
                HostBusy = false;
                _lostHeartbeatCount = 0;
                _isImporting = false;
            }

            return ret;
        }

        public SmartFiberFileStatus ImportDeleteAll()
        {
            // The literal item name "ALL" is passed in place of a single item.
            return ImportDelete("ALL");
        }

        /// <summary>
        /// Once a count has been received it is returned without asking the device, whatever
        /// timeout is passed.
        /// </summary>
        public bool GetProfileCount(out int count, int timeout = DEFAULT_ORCA_TIMEOUT)
        {
            if (_ProfileCount.ValueInitialized)
            {
                count = _ProfileCount.Value;
                return true;
            }

            var success = _ProfileCount.GetValue(timeout, out count);
            if (success)
            {
                _Logger.Trace("Profile Count {0}", count);
            }
            else
            {
                _Logger.Warn("Failed to get profile count from device");
            }
            return success;
        }

        /// <summary>
        /// Refreshes the profile map. It unlocks, reads the profile count with one retry, and
        /// requests the map only when profiles exist. The returned dictionary is new and empty when
        /// the count failed or was zero.
        /// </summary>
        public Dictionary<string, string> LoadProfileMap()
        {
            TryUnlock();
            Dictionary<string, string> profileMap = new Dictionary<string,string>();

            int count = 0;
            // The offset stretches the wait while the microscope host is busy. For example, while
            // it is saving, the first try waits 10,500 ms and the retry 11,000 ms.
            var success = GetProfileCount(out count, DEFAULT_ORCA_TIMEOUT + GetTimeoutOffset());
            if (!success)
            {
                //Retry
                success = GetProfileCount(out count, DEFAULT_ORCA_TIMEOUT * 2 + GetTimeoutOffset());
            }

            if (success && count > 0)
            {
                _ProfilesMap.Execute();
                // On failure profileMap holds whatever the function wrote to it, and
                // DeviceProfileMap keeps its previous value.
                success = _EchoLoadProfileMapComplete.ExecuteAndWait(PROFILE_LOAD_TIMEOUT + GetTimeoutOffset(), out profileMap, "PROFILE_MAP_LOAD_COMPLETE");
                if (success)
                {
                    DeviceProfileMap = profileMap;
                }
                else
                {
                    _Logger.Warn("Failed to get profile map from device");
                }
            }

            return profileMap;
        }

        /// <summary>
        /// Both the load and the delete wait 5 s plus the busy offset. LoadProfile returns its
        /// result without checking success.
        /// </summary>
        public SmartFiberFile LoadProfile(string handle)
        {
            SmartFiberFile ret;
            _ProfileGet.ExecuteAndWait(PROFILE_LOAD_TIMEOUT + GetTimeoutOffset(), out ret, handle);
            return ret;
        }

        public SmartFiberFileStatus DeleteProfile(string handle)
        {
            var ret = SmartFiberFileStatus.InternalError;
            _ProfileDelete.ExecuteAndWait(PROFILE_LOAD_TIMEOUT + GetTimeoutOffset(), out ret, handle);
            return ret;
        }

        public StoreFileStatus SaveProfile(SmartFiberFile file)
        {
            // Stores the file without a handle, passing null to the overload.
            return SaveProfile(file, null);
        }

        /// <summary>
        /// The payload is uploaded first and committed with ProfilePut under the given handle. Null
        /// is returned when the upload fails or no status comes back.
        /// </summary>
        public StoreFileStatus SaveProfile(SmartFiberFile file, string fileHandle)
        {
            StoreFileStatus ret = null;

            var success = UploadPayload(file, 3u);
            if (success)
            {
                _ProfilePut.ExecuteAndWait(PROFILE_LOAD_TIMEOUT + GetTimeoutOffset(), out ret, fileHandle);
            }
            else
            {
                _Logger.Warn("Upload Profile Failed");
            }
            return ret;
        }

        /// <summary>
        /// Shared by every support-file save. The payload is uploaded first, then the given save
        /// function is run with param and up to 300 s. False is returned when either step fails.
        /// </summary>
        private bool SaveSupportFile(SmartFiberFile file, DeviceFunction<bool, string> fileFunction, string param)
        {
            bool result = false;
            if (UploadPayload(file, 10u))
            {
                if (!fileFunction.ExecuteAndWait(FILE_UPLOAD_TIMEOUT, out result, param))
                {
                    _Logger.Warn("fileFunction timed out {0}.", fileFunction.MessageType.ToString());
                }
            }
            else
            {
                _Logger.Warn("Upload payload failed");
            }
            return result;
        }

        public bool SaveBootBin(SmartFiberFile file)
        {
            _Logger.Debug(String.Empty);
            // boot.bin is saved with an empty parameter; the string, bitmap and font saves pass
            // the culture name, and SaveUpload passes the target path on the device.
            return SaveSupportFile(file, _SaveBootBin, String.Empty);
        }

        public bool SaveStrings(SmartFiberFile file, string locale)
        {
            _Logger.Debug("");
            return SaveSupportFile(file, _SaveStrings, locale);
        }

        public bool SaveBitmaps(SmartFiberFile file, string locale)
        {
            _Logger.Debug("");
            return SaveSupportFile(file, _SaveBitmaps, locale);
        }

        public bool SaveFonts(SmartFiberFile file, string locale)
        {
            _Logger.Debug("");
            return SaveSupportFile(file, _SaveFonts, locale);
        }

        public bool SaveUpload(SmartFiberFile file, string path)
        {
            _Logger.Debug("");
            return SaveSupportFile(file, _SaveUpload, path);
        }


        public event EventHandler ImageSaveFinished;

        /// <summary>
        /// Raises ImageSaveFinished with this host as sender. With no subscribers nothing happens.
        /// </summary>
        void saveFinishedEvent_MessageReceived()
        {
            if (ImageSaveFinished != null)
            {
                ImageSaveFinished(this, EventArgs.Empty);
            }

        }

        #endregion

        #region Member Declaration(s)

        /// <summary>
        /// Battery readings are never cached. Each read asks the device for up to 500 ms and
        /// returns null on failure.
        /// </summary>
        public int? BatteryLevelPercent
        {
            get
            {
                int? ret;
                if (_batteryLevelPercent.GetValue(COMMAND_TIMEOUT, out ret))
                {
                    return ret;
                }
                else
                {
                    return null;
                }
            }
        }

        public double? BatteryLevelVolts
        {
            get
            {
                double? ret;
                if (_batteryLevelVolts.GetValue(COMMAND_TIMEOUT, out ret))
                {
                    return ret;
                }
                else
                {
                    return null;
                }
            }
        }

        public BatteryChargeState? BatteryChargeState
        {
            get
            {
                BatteryChargeState? ret;
                if (_batteryChargeState.GetValue(COMMAND_TIMEOUT, out ret))
                {
                    return ret;
                }
                else
                {
                    return null;
                }
            }
        }

        public BatteryHealth? BatteryHealth
        {
            get
            {
                BatteryHealth? ret;
                if (_batteryHealth.GetValue(COMMAND_TIMEOUT, out ret))
                {
                    return ret;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// These four settings ask the device only while no value is known, then return Value
        /// whether or not that request succeeded. Setters reject null with ArgumentNullException
        /// and do not report whether the write succeeded.
        /// </summary>
        public AutoOffTime? AutoOffOnBattery
        {
            get
            {
                if(!_autoOffOnBatteryProp.ValueInitialized)
                {
                    AutoOffTime? t;
                    _autoOffOnBatteryProp.GetValue(COMMAND_TIMEOUT, out t);
                }

                return _autoOffOnBatteryProp.Value;
            }
            set
            {
                if (value == null) throw new ArgumentNullException("value");
                _autoOffOnBatteryProp.SetValue(COMMAND_TIMEOUT, value);
            }
        }

        public AutoOffTime? AutoOffOnPower
        {
            get
            {
                if (!_autoOffOnPowerProp.ValueInitialized)
                {
                    AutoOffTime? t;
                    _autoOffOnPowerProp.GetValue(COMMAND_TIMEOUT, out t);
                }

                return _autoOffOnPowerProp.Value;
            }
            set
            {
                if (value == null) throw new ArgumentNullException("value");
                _autoOffOnPowerProp.SetValue(COMMAND_TIMEOUT, value);
            }
        }

        public AutoOffTime? ScreensaverOnBattery
        {
            get
            {
                if (!_screensaverOnBatteryProp.ValueInitialized)
                {
                    AutoOffTime? t;
                    _screensaverOnBatteryProp.GetValue(COMMAND_TIMEOUT, out t);
                }

                return _screensaverOnBatteryProp.Value;
            }
            set
            {
                if (value == null) throw new ArgumentNullException("value");
                _screensaverOnBatteryProp.SetValue(COMMAND_TIMEOUT, value);
            }
        }

        public AutoOffTime? ScreensaverOnPower
        {
            get
            {
                if (!_screensaverOnPowerProp.ValueInitialized)
                {
                    AutoOffTime? t;
                    _screensaverOnPowerProp.GetValue(COMMAND_TIMEOUT, out t);
                }

                return _screensaverOnPowerProp.Value;
            }
            set
            {
                if (value == null) throw new ArgumentNullException("value");
                _screensaverOnPowerProp.SetValue(COMMAND_TIMEOUT, value);
            }
        }

        #endregion

        /// <summary>
        /// Sends the numeric field ID and waits 2 s. For example, field 3 becomes "USERINFO 3
        /// VALUE", and the reply text is returned as is.
        /// </summary>
        public string GetUserInfoFieldValue(UserInfoFieldID fieldID)
        {
            return _stringMsgSynchronizer.SendAndReceive(string.Format("USERINFO {0} VALUE", (int)fieldID), 2000).Response;
        }

        public void SetUserInfoFieldValue(UserInfoFieldID fieldID, string value)
        {
            // An empty or null value is sent as a single space inside quotes; for example, field 2
            // with "" becomes USERINFO 2 VALUE " ".
            if (MiscUtils.IsNullOrEmpty(value))
                value = " ";
            // A timeout of 0 is passed, and the response is not used.
            _stringMsgSynchronizer.SendAndReceive(string.Format("USERINFO {0} VALUE \"{1}\"", (int)fieldID, value), 0);
        }

        /// <summary>
        /// When set, its busy state lengthens the profile timeouts through GetTimeoutOffset.
        /// </summary>
        public DolphinDeviceHost MicDeviceHost { get; set; }

        /// <summary>
        /// Extra wait added to profile timeouts, checked in order with the first match winning:
        /// autofocus 10 s, running test 60 s, saving 10 s, device busy 10 s, otherwise 0. For
        /// example, autofocus during a test gives 10 s.
        /// </summary>
        private int GetTimeoutOffset()
        {
            DolphinDeviceHost micHost = MicDeviceHost;
            if(micHost == null)
            {
                return 0;
            }
            if (micHost.IsRunningAutofocus)
            {
                return LoadDataTimeout;
            }
            if (MicDeviceHost.IsRunningTest)
            {
                return IMPORT_DELETE_TIMEOUT;
            }
            if (micHost.IsSaving)
            {
                return LoadDataTimeout;
            }
            if (micHost.IsDeviceBusy)
            {
                return LoadDataTimeout;
            }
            return 0;
        }

        /// <summary>
        /// Computed once per host and cached. True only for the two listed device types, with a
        /// hardware version parsing to 8 or more and firmware at least 1.7; an unparsable hardware
        /// version counts as 0.
        /// </summary>
        bool? _hasV2Opm;
        public bool HasV2Opm
        {
            get
            {
                if (!_hasV2Opm.HasValue)
                {
                    if((DeviceType == SCFDeviceType.OLP_82 || DeviceType == SCFDeviceType.OLP_82P) 
            && MiscUtils.TryParseInt(GetHardwareVersion(), 0) >= 8 && FirmwareVersion >= new Version(1,7))
                    {
                        _hasV2Opm = true;
                    } 
                    else
                    {
                        _hasV2Opm = false;
                    }
                }

                return _hasV2Opm.Value;
            }
        }

        Version _v2OpmFirmwareVersion;
        /// <summary>
        /// Null when there is no V2 OPM. Otherwise the version is read once and cached, including
        /// the 0.0 returned after a failed read.
        /// </summary>
        public Version V2OpmFirmwareVersion
        {
            get
            {
                if(HasV2Opm)
                {
                    if(_v2OpmFirmwareVersion == null)
                    {
                        _v2OpmFirmwareVersion = GetV2OpmFirmwareVersion();
                    }
                }
                return _v2OpmFirmwareVersion;
            }
        }

        /// <summary>
        /// Sends a fixed write command and waits 1 s for TWI_WRITE_COMPLETE. It then reads 9 bytes,
        /// collecting RX replies until TWI_READ_COMPLETE.
        /// </summary>
        Version GetV2OpmFirmwareVersion()
        {
            SendCommand("TWI WRITE 0x70 0x8A000000000000008A");
            if (Echo("TWI_WRITE_COMPLETE", 1000))
            {
                SCFMultiPartResponse resp = SendAndReceiveMultiPart("TWI READ 0x70 9", "RX", "TWI_READ_COMPLETE", 1000);
                if (!resp.TimedOut && resp.Responses.Count > 0 && resp.Responses[0].ResponseParts.Length >= 6)
                {
                    // Parts 3 to 5 of the first reply are parsed as hex. For example, "01", "0A"
                    // and "03" give version 1.10.3.
                    var major = MiscUtils.TryParseHexInt(resp.Responses[0].ResponseParts[3], -1);
                    var minor = MiscUtils.TryParseHexInt(resp.Responses[0].ResponseParts[4], -1);
                    var build = MiscUtils.TryParseHexInt(resp.Responses[0].ResponseParts[5], -1);
                    if (major >= 0 && minor >= 0 && build >= 0)
                    {
                        return new Version(major, minor, build);
                    }
                }
            }
            // Any failed step ends here: a warning is logged and 0.0 is returned instead of null.
            Logger.Warn("Failed to get V2 OPM firmware version");
            return new Version(0, 0);
        }
    }



}
