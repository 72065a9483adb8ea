/*
 * Updates the firmware of a connected USB power meter. UpdateFirmware chooses the image flavour,
 * and UpdateFirmwareInternal calls BootDevice on the meter. It then waits until a WMI watcher sees
 * a USB device carrying one of two ID strings and libusb0.sys is loaded. Next it writes the
 * embedded image to a temporary file and flashes it, either through the native library steps or,
 * for PowerChek, through dfu-programmer.exe. All state is static and shared across calls: the
 * arrival event, the reconnect handle, the cancel flag and the busy flag that keeps
 * ReflashPowerChek out while an update runs.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Management;
using System.Threading;
using EVTARA.FIT.DotNetCommons.Threading;
using EVTARA.FIT.Logging;
using System.Windows.Forms;
using EVTARA.FIT.Devices;
using EVTARA.FIT.Communication;
using System.Diagnostics;
using System.Globalization;

namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// Manages the details of upgrading the firmware on a USB HID Power meter including downloading the new image, resetting and erasing
    /// the flash.
    /// </summary>
    public class OPMFirmwareUpdater
    {
        private static ILogger _Logger;
        private static ILogger Logger
        {
            get
            {
                if (_Logger == null)
                {
                    _Logger = LoggingService.GetLogger(typeof(OPMFirmwareUpdater));
                }
                return _Logger;
            }
        }

        /// <summary>
        /// Manual-reset, so once set it stays set until the next update resets it.
        /// FirmwareUpdateStarted subscribers receive this same object.
        /// </summary>
        private static ManualResetEvent atmelDeviceArrivedEvent = new ManualResetEvent(false);
        /// <summary>
        /// A new handle is created for each update and cleared to null at its end. While it is
        /// null, OnDevIntReconnected does nothing.
        /// </summary>
        private static PseudoWaitHandle _ReconnectHandle;

        /// <summary>
        /// Invoked on start of firmware update
        /// </summary>
        public static event Action<ManualResetEvent> FirmwareUpdateStarted;

        /// <summary>
        /// Indicates the firmware update has completed
        /// </summary>
        public static event Action<OPMFirmwareResult> FirmwareUpdateComplete;

        /// <summary>
        /// Called when the device is done booting
        /// </summary>
        public static event Action FirmwareBootComplete;

        /// <summary>
        /// Set to <code>true</code> to cancel update process
        /// </summary>
        public static bool CancelUpdate { get; set; }
        
        /// <summary>
        /// Matched as substrings of property values of each newly created USB controller device.
        /// Either string counts as an arrival.
        /// </summary>
        private const string ATMEL_AT90USB_PID_VID = "VID_03EB&PID_2FF9";
        private const string ATMEL_ATXMEGA128A1U_PID_VID = "VID_03EB&PID_2FED";

        #region DLLImport

        /// <summary>
        /// The native steps are used in the order InitializeDFU, EraseFlash, FlashDevice,
        /// RestartDevice, DetachDFU. A return of 0 from the first three lets the flow continue.
        /// </summary>
        [DllImport("JDSUOPMUpdate.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int InitializeDFU();

        [DllImport("JDSUOPMUpdate.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int EraseFlash();

        [DllImport("JDSUOPMUpdate.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int FlashDevice(string fileName);

        [DllImport("JDSUOPMUpdate.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int RestartDevice();

        [DllImport("JDSUOPMUpdate.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int DetachDFU();

        /// <summary>
        /// Lists the base addresses of loaded kernel drivers. CheckAtmelDriverLoaded resolves each
        /// address to a name with GetDeviceDriverBaseName.
        /// </summary>
        [DllImport("psapi")]
        private static extern bool EnumDeviceDrivers([In][Out][MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U4)] UInt32[] ddAddresses, UInt32 arraySizeBytes, [MarshalAs(UnmanagedType.U4)] out UInt32 bytesNeeded);

        [DllImport("psapi")]
        private static extern int GetDeviceDriverBaseName(UInt32 ddAddress, StringBuilder ddBaseName, int baseNameStringSizeChars);
        
        #endregion

        /// <summary>
        /// Releases the post-flash wait in UpdateFirmwareInternal. A reconnect outside an update is
        /// ignored because the handle is null then.
        /// </summary>
        public static void OnDevIntReconnected()
        {
            if (_ReconnectHandle != null)
            {
                _ReconnectHandle.Set();
            }
        }

        /// <summary>
        /// Tells the DLL to initialize the bootloader and begin updating the connected device.
        /// </summary>
        /// <param name="powerMeter">The <code>OPMDeviceHost</code> that is connected and operational.</param>
        /// <returns>
        /// The result of the firmware update.
        /// </returns>
        public static OPMFirmwareResult UpdateFirmware(OPMDeviceHost powerMeter)
        {
            //On a Min-1 we need to know if the firmware we are downgrading to is 1.1.4 or not.
            //If it is 1.1.4, then we need to use a slightly different flow.
            if (powerMeter.DeviceType == DeviceType.MP_60 || powerMeter.DeviceType == DeviceType.MP_80)
            {
                MinnowUpdateFlags flags;
                // Reads OPMFirmware.MinnowFirmware114 before UpdateFirmwareInternal calls Load, so
                // the downgrade image must already be loaded. The downgrade flow is chosen only
                // when LatestFirmwareVersion equals that image's version exactly.
                if (powerMeter.LatestFirmwareVersion == OPMFirmware.MinnowFirmware114.Version)
                {
                    flags = MinnowUpdateFlags.Downgrade114;
                }
                else
                {
                    flags = MinnowUpdateFlags.Latest;
                }

                return UpdateFirmwareInternal(powerMeter, flags);
            }
            //For now, we don't support Down-grades.
            else
            {
                // Every non-MP device type gets the latest image for its type.
                return UpdateFirmwareInternal(powerMeter, MinnowUpdateFlags.Latest);
            }
        }

        /// <summary>
        /// The flag only changes the outcome for MP_60 and MP_80 in CreateHexFile.
        /// </summary>
        private enum MinnowUpdateFlags
        {
            Latest,
            Downgrade114
        }

        /// <summary>
        /// Set for the whole of UpdateFirmwareInternal, including its early return, and cleared in
        /// that method's outer finally.
        /// </summary>
        private static bool _updatingFirmware = false; //We disallow a reflash while updating firmware.

        //Poll Atmel Driver Loaded to see if Atmel Driver has loaded and is ready for LibUsb to find it
        private static bool CheckAtmelDriverLoaded()
        {
            bool retVal = false;

            int iArrSize = 0;
            UInt32 cb;
            UInt32 lpcbNeeded;

            // The first call passes no buffer, only to learn how many bytes the address list
            // needs.
            bool bRes = EnumDeviceDrivers(null, 0, out lpcbNeeded);
            Console.WriteLine("Success? " + bRes.ToString());
            Console.WriteLine("Array bytes needed? " + lpcbNeeded.ToString());

            if (bRes == false)
            {
                Console.WriteLine("Call to EnumDeviceDrivers failed!  To get extended error information, call GetLastError.");
                return false;
            }
            else if (lpcbNeeded == 0)
            {
                Console.WriteLine("Apparently, there were NO device drivers to enumerate.  Strange.");
                return false;
            }

            // Each address takes four bytes, so 400 bytes needed gives 100 entries.
            iArrSize = (int)(lpcbNeeded / 4);
            cb = lpcbNeeded;
            UInt32[] lpImageBase = new UInt32[iArrSize];
            bRes = EnumDeviceDrivers(lpImageBase, cb, out lpcbNeeded);
            if (bRes == false)
            {
                Console.WriteLine("Call to EnumDeviceDrivers failed!  To get extended error information, call GetLastError.");
                return false;
            }
            else
            {

                // Scans the iArrSize entries counted from the first call; the first
                // case-insensitive match of libusb0.sys returns true.
                for (int i = 0; i < iArrSize; i++)
                {
                    StringBuilder sb = new StringBuilder(1000);
                    GetDeviceDriverBaseName(lpImageBase[i], sb, sb.Capacity);
                    if (string.Compare(sb.ToString(), "libusb0.sys", true) == 0)
                    {
                        return true;
                    }
                }

            }
            return retVal;
        }

        private static OPMFirmwareResult UpdateFirmwareInternal(OPMDeviceHost powerMeter, MinnowUpdateFlags flags)
        {
            String testFilePath = null;  //String to specify path to file for testing purposes
            try
            {
                bool initializePassed = false;
                _updatingFirmware = true;
                
                //To listen for device arrival
                ManagementEventWatcher watcher = null;
                //The temporary image file, deleted once the flash is over whatever its outcome
                string fileName = null;

                var connectionPathID = powerMeter.ConnectionPathID;
                var resurrector = powerMeter.DeviceInterface.Discoverer as ISupportResurrection;

                if (resurrector != null)
                {
                    resurrector.AddResurrectionCandidate(connectionPathID);
                }

                _ReconnectHandle = new PseudoWaitHandle();

                CancelUpdate = false;
                atmelDeviceArrivedEvent.Reset();
                OPMFirmwareResult retVal = OPMFirmwareResult.Success;

                DeviceType thisDevice = powerMeter.DeviceType;


                Version currFirmwareVersion;
                powerMeter.GetFirmwareVersion(WaitTimeOut.Default, out currFirmwareVersion);

                //Check if we are connected over Bluetooth
                PowerChekDeviceInterface powerChekDevice = powerMeter.DeviceInterface as PowerChekDeviceInterface;
                // Only a PowerChek host whose interface is a PowerChekDeviceInterface in Bluetooth
                // mode is refused. This return comes before any event is raised and before the
                // reconnect wait.
                if (powerMeter.DeviceType == DeviceType.PowerChek && powerMeter is PowerChekDeviceHost && powerChekDevice != null )
                {
                    if ((powerChekDevice.Mode == ConnectionType.Bluetooth))
                    {
                        return OPMFirmwareResult.CannotUpgradeOverBluetooth;
                    }
                }

                // If loading fails, nothing is booted or flashed. The complete event still reports
                // FirmwareLoadFailed.
                if (!OPMFirmware.Load())
                {
                    retVal = OPMFirmwareResult.FirmwareLoadFailed;
                    Logger.Error("Unable to load firmware resources");
                }
                else
                {
                    // Raised before the watcher exists, handing subscribers the arrival event that
                    // the later wait blocks on.
                    if (FirmwareUpdateStarted != null)
                    {
                        FirmwareUpdateStarted(atmelDeviceArrivedEvent);
                    }

                    try
                    {
                        // Assumed true here and set false only when the pool-thread wait below
                        // throws.
                        initializePassed = true;
                        //Listen for Atmel Device Arriving
                        ManagementScope scope = new ManagementScope("root\\CIMV2");  //Get System Management Scope.
                        scope.Options.EnablePrivileges = true;

                        // The WQL query is built under en-US culture. The thread's own culture is
                        // restored in the finally even if building or starting the watcher throws.
                        CultureInfo oldCulture = Thread.CurrentThread.CurrentCulture;
                        
                        try
                        {

                            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
                            WqlEventQuery query = new WqlEventQuery();
                            query.EventClassName = "__InstanceCreationEvent";
                            // Only creations of Win32_USBControllerDevice instances are reported,
                            // checked every 250 ms.
                            query.WithinInterval = new TimeSpan(0, 0, 0, 0, 250);  //Poll every 1/4 second.
                            query.Condition = @"TargetInstance ISA 'Win32_USBControllerdevice'";  //Only Notify if USBControllerDevice

                            watcher = new ManagementEventWatcher(scope, query);
                            // Runs on a WMI event thread. It searches the property values of each
                            // embedded object in the event for either ID string. On a match it
                            // polls every 500 ms, with no limit, until libusb0.sys is loaded, then
                            // sets the arrival event.
                            watcher.EventArrived += new EventArrivedEventHandler((object s, EventArrivedEventArgs e) =>
                                {
                                    foreach (PropertyData pd in e.NewEvent.Properties)
                                    {
                                        ManagementBaseObject mbo = null;
                                        if ((mbo = pd.Value as ManagementBaseObject) != null)
                                        {
                                            foreach (PropertyData mobPropDat in mbo.Properties)
                                            {
                                                if (mobPropDat.Value != null)
                                                {
                                                    if (mobPropDat.Value.ToString().Contains(ATMEL_AT90USB_PID_VID) || mobPropDat.Value.ToString().Contains(ATMEL_ATXMEGA128A1U_PID_VID))
                                                    {
                                                        while (!CheckAtmelDriverLoaded()) //Wait for Atmel Driver To Load
                                                        {
                                                            Logger.Debug("Waiting for Atmel Driver to Load...");
                                                            System.Threading.Thread.Sleep(500);
                                                        }
                                                        atmelDeviceArrivedEvent.Set();
                                                    }
                                                }
                                            }
                                        }
                                    }
                                });

                            // Started before BootDevice is called, so an arrival that follows the
                            // boot request can be seen.
                            watcher.Start();
                        }
                        finally
                        {
                            Thread.CurrentThread.CurrentCulture = oldCulture;
                        }

                        //This call will transition the device to a power meter and start a Copy Firmware Operation.
                        powerMeter.BootDevice();

                        // Processes pending window messages on the calling thread before it
                        // blocks.
                        Application.DoEvents();
                        
                        PseudoWaitHandle handle = new PseudoWaitHandle();

                        // The arrival wait runs on a pool thread, and this thread waits on handle,
                        // which the worker sets after its wait ends or fails. Neither wait has a
                        // timeout, so only the watcher or a FirmwareUpdateStarted subscriber
                        // setting the event lets the update go on.
                        ThreadPool.QueueUserWorkItem((o) =>
                            {
                                try
                                {
                                    atmelDeviceArrivedEvent.WaitOne();
                                }
                                catch (Exception x)
                                {
                                    Logger.Error(string.Empty, x);
                                    initializePassed = false;
                                    retVal = OPMFirmwareResult.UnableToInitializeDFU;
                                }
                                handle.Set();
                            });

                        handle.WaitOne();

                        // Raised once the wait ends, whether or not it failed.
                        if (FirmwareBootComplete != null)
                        {
                            FirmwareBootComplete();
                        }

                        Application.DoEvents();  //Allow GUI to update.

                        //If we have a cancel request, don't do anything.
                        if (initializePassed && !CancelUpdate)
                        {
                            //0.) Create Hex War File.
                            fileName = Path.GetTempFileName();
                            // Path.GetTempFileName already created the file, so the File.Exists
                            // check passes even when CreateHexFile wrote nothing for an unlisted
                            // device type.
                            CreateHexFile(fileName, thisDevice, flags); //Create Hex or Binary File
                            if (File.Exists(fileName))
                            {
                                // PowerChek is flashed through dfu-programmer.exe, not the native
                                // library.
                                if (thisDevice == DeviceType.PowerChek)
                                {
                                    retVal = FlashPowerChek(testFilePath != null ? testFilePath : fileName);
                                }
                                else
                                {

                                    //1.) Initialize DFU (Get into bootloader)
                                    int initializeRetVal = InitializeDFU();

                                    // A non-zero status stops the chain and is logged with its
                                    // code.
                                    if (initializeRetVal == 0)
                                    {
                                        //2.) Erase all memory from the device
                                        //XMEGA does not use this command
                                        if (thisDevice != DeviceType.PowerChek)
                                        {
                                            initializeRetVal = EraseFlash();
                                        }

                                        if (initializeRetVal == 0)
                                        {
                                            //3.) Flash the device with the new firmware
                                            try
                                            {
                                                // A non-zero flash result is logged and recorded as
                                                // FlashDeviceError, but the device is still
                                                // restarted and detached below.
                                                initializeRetVal = FlashDevice(testFilePath != null ? testFilePath : fileName);
                                                if (initializeRetVal != 0)
                                                {
                                                    Logger.Error(String.Format("Error writing firmware to device = {0}", initializeRetVal));
                                                    retVal = OPMFirmwareResult.FlashDeviceError;
                                                }

                                                //4) Reenumerate so we are using the new firmware
                                                initializeRetVal = RestartDevice();
                                                // RestartDevice's result replaces initializeRetVal
                                                // without being checked, and DetachDFU's result is
                                                // dropped. retVal keeps any flash error.
                                                DetachDFU();
                                            }
                                            finally
                                            {
                                                // The outer finally deletes the same file again;
                                                // File.Delete on a missing file does not throw.
                                                File.Delete(fileName);
                                            }
                                        }
                                        else
                                        {
                                            retVal = OPMFirmwareResult.EraseFlashError;
                                            Logger.Error(String.Format("Error erasing flash on device status code = {0}", initializeRetVal));
                                        }
                                    }
                                    else
                                    {
                                        retVal = OPMFirmwareResult.UnableToInitializeDFU;
                                        Logger.Error(String.Format("Error initializing DFU on device status code = {0}", initializeRetVal));
                                    }
                                }
                            }
                            else
                            {
                                retVal = OPMFirmwareResult.CreateHexFile;
                                Logger.Error("Unable to create Hex file for uploading to device");
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        // An exception from the watcher, boot, file or native steps is reported as
                        // UnableToInitializeDFU.
                        Logger.Error(string.Empty, x);
                        retVal = OPMFirmwareResult.UnableToInitializeDFU;
                    }
                    finally
                    {
                        if (watcher != null)
                        {
                            // Stopped on every path, so no arrival events are handled after the
                            // update.
                            watcher.Stop();
                        }
                        if (fileName != null)
                        {
                            File.Delete(fileName);
                        }
                    }
                }

                // Only after success: waits up to 5000 ms for OnDevIntReconnected, then reads the
                // version with a 1000 timeout. A later reconnect skips the read but still returns
                // Success.
                if (retVal == OPMFirmwareResult.Success && _ReconnectHandle.WaitOne(5000))
                {
                    //5.) Read back the firmware version once the device has reconnected
                    Version newFirmwareVersion;
                    powerMeter.GetFirmwareVersion((WaitTimeOut)1000, out newFirmwareVersion);
                }

                // Cleared so a reconnect after this update returns no longer reaches it.
                _ReconnectHandle = null;

                // Subscribers receive the same value that is returned.
                if (FirmwareUpdateComplete != null)
                {
                    FirmwareUpdateComplete(retVal);
                }

                return retVal;
            }
            finally
            {
                // Runs on every exit, including the Bluetooth early return.
                _updatingFirmware = false;
            }
        }

        private static OPMFirmwareResult FlashPowerChek(string filename)
        {
            // The first run flashes the file by its bare name, with the file's directory as the
            // working directory. The device is started only if that run succeeds, and a failure of
            // either run gives FlashDeviceError.
            if (!RunDFUProgrammer(" atxmega128a1u flash " + Path.GetFileName(filename), Path.GetDirectoryName(filename)))
            {
                Logger.Error("Unable to flash PowerChekDevice");
                return OPMFirmwareResult.FlashDeviceError;
            }

            if (!RunDFUProgrammer(" atxmega128a1u start", string.Empty))
            {
                Logger.Error("Unable to start PowerChekDevice after flash");
                return OPMFirmwareResult.FlashDeviceError;
            }

            return OPMFirmwareResult.Success;
        }

        /// <summary>
        /// Flashes the latest PowerChek image only when libusb0.sys is loaded and no update is
        /// running. Otherwise it returns Success without doing anything.
        /// </summary>
        public static OPMFirmwareResult ReflashPowerChek()
        {
            OPMFirmwareResult retVal = OPMFirmwareResult.Success;

            if (CheckAtmelDriverLoaded() && !_updatingFirmware)
            {
                if (OPMFirmware.Load())
                {
                    var fileName = Path.GetTempFileName();

                    try
                    {
                        CreateHexFile(fileName, DeviceType.PowerChek, MinnowUpdateFlags.Latest);

                        // The file already exists, since GetTempFileName created it.
                        if (File.Exists(fileName))
                        {
                            retVal = FlashPowerChek(fileName);
                        }
                    }
                    finally
                    {
                        // The temporary file is removed whatever the flash result.
                        File.Delete(fileName);
                    }
                }
                else
                {
                    retVal = OPMFirmwareResult.FirmwareLoadFailed;
                    Logger.Error("Unable to load firmware resources");
                }
            }

            return retVal;
        }

        private static bool RunDFUProgrammer(string arguments, string workingDirectory)
        {
            // Output of both streams is redirected and the window is suppressed. Exit is judged
            // only by exit code 0.
            using (var dfuProgrammer = Process.Start(new ProcessStartInfo("dfu-programmer.exe", arguments)
            {
                WorkingDirectory = workingDirectory,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            }))
            {
                // Both streams are read as their lines come, apart from this thread, so neither a
                // full pipe nor a stream left open holds up the tool or the wait below. Standard
                // output is read and dropped.
                dfuProgrammer.ErrorDataReceived += (s, e) =>
                {
                    // Null data marks the end of the error stream and is not logged.
                    if (e.Data != null)
                    {
                        Logger.Warn("Result dfu-programmer [{0}]", e.Data);
                    }
                };
                dfuProgrammer.BeginOutputReadLine();
                dfuProgrammer.BeginErrorReadLine();

                // Waits up to about 1000 × 100 ms, and kills the process if it is still running
                // after that.
                for (var i = 0; i < 1000; i++)
                {
                    // A tool that never exits holds the caller for about 100 seconds before being
                    // killed.
                    if (dfuProgrammer.WaitForExit(100))
                    {
                        break;
                    }
                }

                if (!dfuProgrammer.HasExited)
                {
                    dfuProgrammer.Kill();
                }

                // A killed process fails, whether or not it is gone yet; once gone, its exit code
                // is usually non-zero.
                return dfuProgrammer.HasExited && dfuProgrammer.ExitCode == 0;
            }
        }

        /// <summary>
        /// Private function that creates new binary images
        /// </summary>
        private static void CreateHexFile(String fileName, DeviceType curDeviceType, MinnowUpdateFlags flags)
        {
            // File.Create truncates the temporary file, so only the chosen image ends up in it.
            using (FileStream bwWrite = File.Create(fileName))
            {
                // A device type not listed here writes nothing and leaves the file empty.
                switch (curDeviceType)
                {
                    case DeviceType.Baracuda:
                    case DeviceType.BaracudaHP:
                        bwWrite.Write(OPMFirmware.Cuda1Firmware.Firmware, 0, OPMFirmware.Cuda1Firmware.Firmware.Length);
                        break;
                    case DeviceType.HP3_60:
                    case DeviceType.HP3_80:
                        bwWrite.Write(OPMFirmware.Cuda2Firmware.Firmware, 0, OPMFirmware.Cuda2Firmware.Firmware.Length);
                        break;
                    case DeviceType.MP_60:
                    case DeviceType.MP_80:
                    {
                            //Firmware Downgrade
                        switch(flags)
                        {
                            // Chosen only when UpdateFirmware matched the meter's latest version
                            // to this image's version.
                            case MinnowUpdateFlags.Downgrade114:
                                bwWrite.Write(OPMFirmware.MinnowFirmware114.Firmware, 0, OPMFirmware.MinnowFirmware114.Firmware.Length);
                                break;
                            case MinnowUpdateFlags.Latest:
                                bwWrite.Write(OPMFirmware.MinnowFirmware.Firmware, 0, OPMFirmware.MinnowFirmware.Firmware.Length);
                                break;
                        }
                    }
                        
                        break;
                    case DeviceType.Remora:
                    case DeviceType.RemoraHP:
                        bwWrite.Write(OPMFirmware.RemoraFirmware.Firmware, 0, OPMFirmware.RemoraFirmware.Firmware.Length);
                        break;
                    case DeviceType.VP_60:
                    case DeviceType.VP_80:
                        bwWrite.Write(OPMFirmware.GobyFirmware.Firmware, 0, OPMFirmware.GobyFirmware.Firmware.Length);
                        break;
                    case DeviceType.PowerChek:
                        bwWrite.Write(OPMFirmware.PowerChekFirmware.Firmware, 0, OPMFirmware.PowerChekFirmware.Firmware.Length);
                        break;
                }
            }
        }

        /// <summary>
        /// Builds a date from bytes 1 to 3 as year offset from 2000, month and day; byte 0 is not
        /// read. Byte 1 of 7 gives year 2007. Fewer than four bytes throws
        /// IndexOutOfRangeException, and an invalid month or day throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static DateTime GetDateTimeFromSerialNumber(Byte[] serialNumber)
        {
            return new DateTime(serialNumber[1] + 2000, serialNumber[2], serialNumber[3]);
        }

    }
}
