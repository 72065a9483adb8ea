// Stands in for the Windows HID and SetupAPI calls (kernel32, hid.dll, setupapi.dll) that
// HIDByteStream and HIDHardwareDiscovery make. The devices are the simulated ones attached to
// OSStubs.SimulatedHidBus; a device file is the slave side of a pseudo-terminal.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using OSStubs;

namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// The HID and SetupAPI members the meters' USB code calls.
    /// </summary>
    public static class Win32Usb
    {
        #region Types

        [Flags]
        public enum EFileAccess : uint
        {
            GenericRead = 0x80000000,
            GenericWrite = 0x40000000
        }

        public enum ECreationDisposition : uint
        {
            FileOpenIfExisting = 3
        }

        [Flags]
        public enum EFileAttributes : uint
        {
            Overlapped = 0x40000000
        }

        [Flags]
        public enum Digcf : uint
        {
            DigcfPresent = 0x02,
            DigcfDeviceinterface = 0x10
        }

        /// <summary>
        /// The capabilities of a HID device; only the report lengths (report ID byte included) are
        /// filled.
        /// </summary>
        public struct HidCaps
        {
            public short InputReportByteLength;
            public short OutputReportByteLength;
        }

        /// <summary>
        /// One device interface of a device information set. Reserved holds the interface's index
        /// in the set.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DeviceInterfaceData
        {
            public int Size;
            public Guid InterfaceClassGuid;
            public int Flags;
            public IntPtr Reserved;
        }

        public struct DeviceInterfaceDetailData
        {
            public int Size;
            public string DevicePath;
        }

        #endregion

        const int InvalidHandleValue = -1;

        static readonly object _Lock = new object();

        /// <summary>
        /// The devices opened by CreateFile, by handle, until CloseHandle.
        /// </summary>
        static readonly Dictionary<IntPtr, SimulatedHidDevice> _OpenDevices = new Dictionary<IntPtr, SimulatedHidDevice>();

        /// <summary>
        /// The device paths of each device information set, by handle, until
        /// SetupDiDestroyDeviceInfoList.
        /// </summary>
        static readonly Dictionary<IntPtr, string[]> _InfoSets = new Dictionary<IntPtr, string[]>();
        static int _NextInfoSet = 0x1000;

        #region kernel32

        /// <summary>
        /// Opens an attached device by path and returns a handle that Mono's FileStream accepts
        /// (each read of InputReportByteLength bytes yields one report), or -1 when no such device
        /// is attached or the device is open already (the callers open it unshared).
        /// </summary>
        public static IntPtr CreateFile(string fileName, uint desiredAccess, uint shareMode,
            IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile)
        {
            var device = SimulatedHidBus.Find(fileName);
            var file = device != null ? device.Open() : null;
            if (file == null) return new IntPtr(InvalidHandleValue);
            var handle = file.SafeFileHandle.DangerousGetHandle();
            lock (_Lock)
            {
                _OpenDevices[handle] = device;
            }
            return handle;
        }

        /// <summary>
        /// Closes a handle from CreateFile: the host's pending read ends with an IOException.
        /// </summary>
        public static bool CloseHandle(IntPtr handle)
        {
            SimulatedHidDevice device;
            lock (_Lock)
            {
                if (!_OpenDevices.TryGetValue(handle, out device)) return false;
                _OpenDevices.Remove(handle);
            }
            device.Close();
            return true;
        }

        #endregion

        #region hid.dll

        public static Guid HIDGuid
        {
            get { return SimulatedHidBus.HidGuid; }
        }

        /// <summary>
        /// The "preparsed data" is the handle itself.
        /// </summary>
        public static bool HidD_GetPreparsedData(IntPtr hidDeviceObject, out IntPtr preparsedData)
        {
            lock (_Lock)
            {
                preparsedData = _OpenDevices.ContainsKey(hidDeviceObject) ? hidDeviceObject : IntPtr.Zero;
                return preparsedData != IntPtr.Zero;
            }
        }

        public static bool HidD_FreePreparsedData(ref IntPtr preparsedData)
        {
            preparsedData = IntPtr.Zero;
            return true;
        }

        /// <summary>
        /// Gives the report lengths the device was attached with. Returns HIDP_STATUS_SUCCESS, or
        /// HIDP_STATUS_INVALID_PREPARSED_DATA for a handle not open.
        /// </summary>
        public static int HidP_GetCaps(IntPtr preparsedData, out HidCaps capabilities)
        {
            capabilities = new HidCaps();
            SimulatedHidDevice device;
            lock (_Lock)
            {
                if (!_OpenDevices.TryGetValue(preparsedData, out device)) return unchecked((int)0xC0110001);
            }
            capabilities.InputReportByteLength = device.InputReportLength;
            capabilities.OutputReportByteLength = device.OutputReportLength;
            return 0x00110000;
        }

        #endregion

        #region setupapi.dll

        /// <summary>
        /// Takes a snapshot of the attached devices' paths (whatever the class and flags).
        /// </summary>
        public static IntPtr SetupDiGetClassDevs(ref Guid classGuid, string enumerator, IntPtr hwndParent,
            uint flags)
        {
            var paths = SimulatedHidBus.GetDevicePaths();
            lock (_Lock)
            {
                var handle = new IntPtr(_NextInfoSet++);
                _InfoSets[handle] = paths;
                return handle;
            }
        }

        /// <summary>
        /// Fills the interface data of the memberIndex'th device of the set, or returns false past
        /// the end.
        /// </summary>
        public static bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, uint deviceInfoData,
            ref Guid interfaceClassGuid, uint memberIndex, ref DeviceInterfaceData deviceInterfaceData)
        {
            if (GetPath(deviceInfoSet, (int)memberIndex) == null) return false;
            deviceInterfaceData.InterfaceClassGuid = interfaceClassGuid;
            deviceInterfaceData.Flags = 1; // SPINT_ACTIVE
            deviceInterfaceData.Reserved = new IntPtr(memberIndex);
            return true;
        }

        /// <summary>
        /// The size query: gives the size the detail needs and returns false, as Windows does
        /// when no buffer is passed.
        /// </summary>
        public static bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet,
            ref DeviceInterfaceData deviceInterfaceData, IntPtr deviceInterfaceDetailData,
            uint deviceInterfaceDetailDataSize, ref uint requiredSize, IntPtr deviceInfoData)
        {
            var path = GetPath(deviceInfoSet, deviceInterfaceData.Reserved.ToInt32());
            if (path != null)
            {
                // cbSize, then the path in UTF-16 with its terminating zero.
                requiredSize = (uint)(4 + 2 * (path.Length + 1));
            }
            return false;
        }

        /// <summary>
        /// Fills the device path of the interface.
        /// </summary>
        public static bool SetupDiGetDeviceInterfaceDetail(IntPtr deviceInfoSet,
            ref DeviceInterfaceData deviceInterfaceData, ref DeviceInterfaceDetailData deviceInterfaceDetailData,
            uint deviceInterfaceDetailDataSize, ref uint requiredSize, IntPtr deviceInfoData)
        {
            var path = GetPath(deviceInfoSet, deviceInterfaceData.Reserved.ToInt32());
            if (path == null) return false;
            requiredSize = (uint)(4 + 2 * (path.Length + 1));
            deviceInterfaceDetailData.DevicePath = path;
            return true;
        }

        public static bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet)
        {
            lock (_Lock)
            {
                return _InfoSets.Remove(deviceInfoSet);
            }
        }

        static string GetPath(IntPtr deviceInfoSet, int index)
        {
            lock (_Lock)
            {
                string[] paths;
                if (!_InfoSets.TryGetValue(deviceInfoSet, out paths) || index < 0 || index >= paths.Length)
                    return null;
                return paths[index];
            }
        }

        #endregion
    }
}
