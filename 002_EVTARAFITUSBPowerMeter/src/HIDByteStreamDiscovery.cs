/*
 * Finds attached HID power meters and exposes each as an open HIDByteStream. HIDHardwareDiscovery
 * instances share one inner discovery, which enumerates present HID interfaces with SetupDi, reads
 * vendor and product IDs from each device path and keys the results by path. A USB arrival or
 * removal notice triggers a short burst of polls, and the differences between polls become arrival
 * and removal events raised on the thread pool. Each HIDHardwareDiscovery forwards only the events
 * whose hardware ID passes its filter, and HIDByteStreamDiscovery reacts by opening a stream for a
 * new path and disposing the stream of a removed one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

using EVTARA.FIT.Logging;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Devices;
using EVTARA.FIT.Communication.Discovery;
using System.Diagnostics;

using EVTARA.FIT.DotNetCommons;

namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// This is a transport-specific discovery class which
    /// uses <see cref="HIDHardwareDiscovery"/> to locate
    /// attached HID-based EVTARA power meters.
    /// </summary>
    public class HIDByteStreamDiscovery : DiscoveryBase<HIDByteStream, string>, IDiscovery<IMessageStream<byte[]>>, IDisposable
    {
        private static ILogger UserActionsLogger = LoggingService.GetLogger("UserAction");
        private ILogger Logger = LoggingService.GetLogger(typeof(HIDByteStreamDiscovery));
        private HIDHardwareDiscovery _hardwareDisco;
        /// <summary>
        /// Backing events for the explicit IDiscovery&lt;IMessageStream&lt;byte[]&gt;&gt; members,
        /// raised after the base's own arrival and removal handling.
        /// </summary>
        private event EventHandler<IMessageStream<byte[]>> _itemArrivedEvent;
        private event EventHandler<IMessageStream<byte[]>> _itemRemovedEvent;
        /// <summary>
        /// Optional factory that, when set, builds the stream for every arriving device in place of
        /// the family choice in AddDevice.
        /// </summary>
        private Func<HIDConnectionInfo, HIDByteStream> _streamFactoryFunc;

        /// <summary>
        /// Initialize a new instance of <see cref="HIDByteStreamDiscovery"/>
        /// </summary>
        public HIDByteStreamDiscovery(IEnumerable<HardwareID> validHardwareIDs = null,
            Func<HIDConnectionInfo, HIDByteStream> streamFactoryFunc = null)
            : base(s => s.ConnectionString)
        {
            _hardwareDisco = new HIDHardwareDiscovery(validHardwareIDs);
            _streamFactoryFunc = streamFactoryFunc;

            // Devices already present are opened before the handlers are attached. A path reported
            // both here and by a later arrival event is opened only once, through the check in
            // AddDevice.
            foreach (var hi in _hardwareDisco.GetAvailableItems())
            {
                AddDevice(hi);
            }

            _hardwareDisco.ItemArrived += hardwareDisco_ItemArrived;
            _hardwareDisco.ItemRemoved += hardwareDisco_ItemRemoved;
        }

        #region Event Handlers -------------------------------------------
        /// <summary>
        /// Event Handler for <see cref="HIDHardwareDiscovery.ItemArrived"/>
        /// </summary>
        void hardwareDisco_ItemArrived(object sender, HIDConnectionInfo e)
        {
            AddDevice(e);
        }

        /// <summary>
        /// Event Handler for <see cref="HIDHardwareDiscovery.ItemRemoved"/>
        /// </summary>
        void hardwareDisco_ItemRemoved(object sender, HIDConnectionInfo e)
        {
            RemoveDevice(e);
        }
        #endregion ---------------------------------------------------------

        void AddDevice(HIDConnectionInfo info)
        {
            UserActionsLogger.Info("Device arrived: HID {0:X}, {1}",
                MiscUtils.TryGetHashCode(info.HIDPath), info.HardwareID);

            // Items is keyed by path (the stream's ConnectionString), so a repeat arrival for a
            // path already open is logged and ignored.
            if (!Items.ContainsKey(info.HIDPath))
            {
                HIDByteStream stream = null;
                // A supplied factory wins; otherwise the hardware ID picks the family and stream
                // format, and an unlisted ID gives a stream with family Unknown and no format.
                if (_streamFactoryFunc != null)
                {
                    stream = _streamFactoryFunc(info);
                }
                else if (OPMHardwareIDs.Minnow.Contains(info.HardwareID))
                {
                    stream = new HIDByteStream(info.HIDPath, DeviceFamily.Minnow, "Minnow");
                }
                else if (OPMHardwareIDs.PowerChek.Contains(info.HardwareID))
                {
                    stream = new HIDByteStream(info.HIDPath, DeviceFamily.PowerChek, "PowerChek");
                }
                else
                {
                    stream = new HIDByteStream(info.HIDPath);
                }

                // Only a stream that opened is tracked; one that fails is disposed and not retried
                // until the device arrives again.
                if (!stream.Open())
                {
                    Logger.Warn(String.Format("Failed to open HIDByteStream with HardwareID {0}", info.HardwareID));
                    stream.Dispose();
                }
                else
                {
                    AddItem(stream);
                }
            }
            else
            {
                Logger.Debug("HID {0:X} already added", MiscUtils.TryGetHashCode(info.HIDPath));
            }
        }

        void RemoveDevice(HIDConnectionInfo info)
        {
            UserActionsLogger.Info("Device removed: HID {0:X}, {1}",
                MiscUtils.TryGetHashCode(info.HIDPath), info.HardwareID);

            // A removal for a path never added, such as one whose open failed, does nothing.
            if (Items.ContainsKey(info.HIDPath))
            {
                var stream = Items[info.HIDPath];
                RemoveItem(stream);
                stream.Dispose();
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Acts only on the first call, since _hardwareDisco is cleared; the handlers are
            // removed first so later arrivals no longer open streams.
            if (_hardwareDisco != null)
            {
                _hardwareDisco.ItemArrived -= hardwareDisco_ItemArrived;
                _hardwareDisco.ItemRemoved -= hardwareDisco_ItemRemoved;
                _hardwareDisco.Dispose();
                _hardwareDisco = null;

                // The streams opened for the devices are closed with the discovery.
                foreach (var stream in Items.Values.ToArray())
                {
                    // The ToArray copy keeps this loop independent of any change to Items while
                    // streams are disposed.
                    stream.Dispose();
                }
            }
        }

        #endregion

        /// <summary>
        /// Runs the base handling first, then passes the same stream to subscribers of the
        /// interface event, typed as IMessageStream&lt;byte[]&gt;.
        /// </summary>
        protected override void OnItemArrived(HIDByteStream item)
        {
            base.OnItemArrived(item);
            if (_itemArrivedEvent != null)
            {
                _itemArrivedEvent(this, item);
            }
        }

        protected override void OnItemRemoved(HIDByteStream item)
        {
            base.OnItemRemoved(item);
            if (_itemRemovedEvent != null)
            {
                _itemRemovedEvent(this, item);
            }
        }

        #region IDiscovery<IMessageStream<byte[]>> Members

        IEnumerable<IMessageStream<byte[]>> IDiscovery<IMessageStream<byte[]>>.GetAvailableItems()
        {
            return base.GetAvailableItems();
        }

        event EventHandler<IMessageStream<byte[]>> IDiscovery<IMessageStream<byte[]>>.ItemArrived
        {
            add
            {
                _itemArrivedEvent += value;
            }
            remove
            {
                _itemArrivedEvent -= value;
            }
        }

        event EventHandler<IMessageStream<byte[]>> IDiscovery<IMessageStream<byte[]>>.ItemRemoved
        {
            add
            {
                _itemRemovedEvent += value;
            }
            remove
            {
                _itemRemovedEvent -= value;
            }
        }

        #endregion
    }

    /// <summary>
    /// Determines the HID hardware paths for
    /// HID based EVTARA power meters attached to the system.
    /// </summary>
    public class HIDHardwareDiscovery : IDiscovery<HIDConnectionInfo>, IDisposable
    {
        /// <summary>
        /// Holds the shared device set keyed by HID path and turns device notifications into polls
        /// of the HID interfaces.
        /// </summary>
        class DiscoveryImpl : DiscoveryBase<HIDConnectionInfo, string>
        {
            /// <summary>
            /// Matches lowercase vid_ and pid_ each followed by four hex digits, e.g.
            /// vid_1a2b&amp;pid_003c inside a device path; the substring offsets used below depend
            /// on this exact layout.
            /// </summary>
            static Regex _HIDRegex = new Regex(@"vid_([0-9]|[a-f]|[A-F]){4}&pid_([0-9]|[a-f]|[A-F]){4}");
            LibUsbDotNet.DeviceNotify.IDeviceNotifier _usbDeviceNotifier;
            System.Timers.Timer _pollTimer;

            /// <summary>
            /// Polls run every 250 ms and stop after this many since the last notice, so a burst
            /// lasts about 2.5 s; a device that shows up later is picked up only by the next notice
            /// or by GetAvailableItems.
            /// </summary>
            const int MaxPollIterations = 10;
            int _curPollIteration;

            public DiscoveryImpl()
                : base(inf => inf.HIDPath)
            {
                // Notices only start polling; the items come from the polls, not from the notice's
                // device data.
                _usbDeviceNotifier = LibUsbDotNet.DeviceNotify.DeviceNotifier.OpenDeviceNotifier();
                _usbDeviceNotifier.OnDeviceNotify += usbDevNotifier_OnDeviceNotify;

                _pollTimer = new System.Timers.Timer(250);
                _pollTimer.Elapsed += PollForDevices;
            }

            void usbDevNotifier_OnDeviceNotify(object sender, LibUsbDotNet.DeviceNotify.DeviceNotifyEventArgs e)
            {
                if (e.Device != null)
                {
                    var evType = e.EventType;
                    if (evType == LibUsbDotNet.DeviceNotify.DeviceNotifyEventType.DeviceArrival ||
                        evType == LibUsbDotNet.DeviceNotify.DeviceNotifyEventType.DeviceRemoveComplete)
                    {
                        // Each notice restarts the count and the timer and also polls once right
                        // away on the thread pool, so a notice during a burst extends it.
                        _curPollIteration = 0;
                        _pollTimer.Start();

                        System.Threading.ThreadPool.QueueUserWorkItem(o =>
                        {
                            PollForDevices(null, null);
                        });
                    }
                }
            }

            void PollForDevices(object sender, System.Timers.ElapsedEventArgs e)
            {
                // The immediate poll counts too, so one notice gives at most ten polls.
                if (_curPollIteration >= MaxPollIterations)
                {
                    _pollTimer.Stop();
                    return;
                }
                ++_curPollIteration;

                // Polls from the timer and the thread pool both take the base's _lock, so two
                // diffs never change Items at once.
                lock (_lock)
                {
                    var newPaths = FindOpenDevicePaths();
                    // Diff against the known paths: known {A, B} and found {B, C} removes A and
                    // adds C, and B is left untouched.
                    var newList = newPaths.Keys.Except(Items.Keys).ToArray();
                    var newRemoveList = Items.Keys.Except(newPaths.Keys).ToArray();
                    foreach (var removeItemKey in newRemoveList)
                    {
                        var itemToRemove = Items[removeItemKey];
                        RemoveItem(itemToRemove);
                    }

                    foreach (var key in newList)
                    {
                        var hardwareID = newPaths[key];
                        AddItem(new HIDConnectionInfo(hardwareID, key));
                    }
                }
            }

            protected override void PreviewGetAvailableItems()
            {
                // Polls once, so GetAvailableItems returns the current set. A path found here is
                // announced as by any poll: every HIDHardwareDiscovery shares this one, and the
                // others learn of a device only from its arrival event.
                PollForDevices(null, null);
            }

            /// <summary>
            /// Subscribers are called on the thread pool, outside the poll's lock and thread; the
            /// order between queued arrival and removal events isn't fixed.
            /// </summary>
            protected override void OnItemArrived(HIDConnectionInfo item)
            {
                System.Threading.ThreadPool.QueueUserWorkItem(o =>
                {
                    base.OnItemArrived(item);
                });
            }

            protected override void OnItemRemoved(HIDConnectionInfo item)
            {
                System.Threading.ThreadPool.QueueUserWorkItem(o =>
                {
                    base.OnItemRemoved(item);
                });
            }

            static IDictionary<string, HardwareID> FindOpenDevicePaths()
            {
                var retVal = new Dictionary<string, HardwareID>();

                Guid guidHID = Win32Usb.HIDGuid;
                // Lists only present devices that expose the HID interface class; the list handle
                // is released in the finally.
                IntPtr hInfoSet = Win32Usb.SetupDiGetClassDevs(ref guidHID,
                    null, System.IntPtr.Zero,
                    (uint)(Win32Usb.Digcf.DigcfDeviceinterface | Win32Usb.Digcf.DigcfPresent));
                try
                {
                    Win32Usb.DeviceInterfaceData oInterface = new Win32Usb.DeviceInterfaceData();
                    oInterface.Size = Marshal.SizeOf(oInterface);
                    // Enumeration ends when SetupDiEnumDeviceInterfaces returns false for the next
                    // index, normally after the last interface.
                    for (int i = 0;
                        Win32Usb.SetupDiEnumDeviceInterfaces(hInfoSet, 0, ref guidHID, (uint)i, ref oInterface);
                        ++i)
                    {
                        // A device whose path can't be read (one leaving meanwhile) is skipped.
                        var devPath = GetDevicePath(hInfoSet, ref oInterface);
                        var match = _HIDRegex.Match(devPath ?? string.Empty);
                        if (match.Success)
                        {
                            int vendorID = 0, productID = 0;
                            // Offsets in the match: vid digits at 4 to 7 and pid digits at 13 to
                            // 16, so vid_1a2b&pid_003c gives vendor 0x1A2B and product 0x3C. Both
                            // must parse for the path to be kept.
                            if (
                                int.TryParse
                                    (match.Value.Substring(4, 4), System.Globalization.NumberStyles.HexNumber,
                                        System.Globalization.CultureInfo.InvariantCulture, out vendorID)
                                &&
                                int.TryParse
                                    (match.Value.Substring(13, 4), System.Globalization.NumberStyles.HexNumber,
                                        System.Globalization.CultureInfo.InvariantCulture, out productID))
                            {
                                retVal[devPath] = new HardwareID(vendorID, productID);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure is logged and the paths gathered so far are still returned;
                    // PollForDevices treats any known path not returned as removed.
                    var errorCode = Marshal.GetLastWin32Error();
                    Logger.Warn(string.Format("Failed find open HID paths. Win32 error code: 0x{0:X8}", errorCode), ex);
                }
                finally
                {
                    Win32Usb.SetupDiDestroyDeviceInfoList(hInfoSet);
                }

                return retVal;
            }


            static string GetDevicePath(IntPtr hInfoSet, ref Win32Usb.DeviceInterfaceData oInterface)
            {
                try
                {
                    // The first call, with no buffer, is the SetupDi size query: it returns false
                    // and puts the needed size in iBuffSize. If it returns true, no detail is read
                    // and the method returns null.
                    uint iBuffSize = 0;
                    //get structure with information about device path
                    if (!Win32Usb.SetupDiGetDeviceInterfaceDetail(hInfoSet, ref oInterface, IntPtr.Zero, 0,
                        ref iBuffSize, IntPtr.Zero))
                    {
                        Win32Usb.DeviceInterfaceDetailData oDetail = new Win32Usb.DeviceInterfaceDetailData();
                        // Size must be the native detail header size, which differs with pointer
                        // width, so it is chosen from the IntPtr size rather than taken from the
                        // managed struct.
                        if (Marshal.SizeOf(typeof(System.IntPtr)) == 8)
                        {
                            oDetail.Size = 8;
                        }
                        else
                        {
                            oDetail.Size = 5;
                        }
                        if (Win32Usb.SetupDiGetDeviceInterfaceDetail(hInfoSet, ref oInterface,
                            ref oDetail, iBuffSize, ref iBuffSize, IntPtr.Zero))
                        {
                            return oDetail.DevicePath;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex.Message);
                }

                // null tells the caller to skip this interface.
                return null;
            }
        }

        static readonly ILogger Logger = LoggingService.GetLogger(typeof(HIDHardwareDiscovery));

        /// <summary>
        /// Weak static reference to the shared inner discovery: instances created while another
        /// holds it reuse it, and once none holds it and it has been collected, the next instance
        /// builds a new one.
        /// </summary>
        static WeakReference _DiscoveryImplRef;
        /// <summary>
        /// Strong reference that keeps the shared inner discovery alive while this instance lives.
        /// </summary>
        DiscoveryImpl _discoveryImpl;
        Func<HIDConnectionInfo, bool> _filterFunc;
        /// <summary>
        /// Null means no filter, so every device passes.
        /// </summary>
        ISet<HardwareID> _validHardwareIDs;

        public HIDHardwareDiscovery(IEnumerable<HardwareID> validHardwareIDs = null)
        {
            if (validHardwareIDs != null)
            {
                _validHardwareIDs = new HashSet<HardwareID>(validHardwareIDs);
            }

            _filterFunc = PassesFilter;
            InnerDiscovery.ItemArrived += discoveryImpl_ItemArrived;
            InnerDiscovery.ItemRemoved += discoveryImpl_ItemRemoved;
        }

        DiscoveryImpl InnerDiscovery
        {
            get
            {
                if (_discoveryImpl != null)
                {
                    return _discoveryImpl;
                }
                if (_DiscoveryImplRef != null)
                {
                    _discoveryImpl = _DiscoveryImplRef.Target as DiscoveryImpl;
                }

                if (_discoveryImpl == null)
                {
                    _discoveryImpl = new DiscoveryImpl();
                    _DiscoveryImplRef = new WeakReference(_discoveryImpl);
                }

                return _discoveryImpl;
            }
        }

        #region IDiscovery<HIDConnectionInfo> Members

        public event EventHandler<HIDConnectionInfo> ItemArrived;
        public event EventHandler<HIDConnectionInfo> ItemRemoved;

        /// <summary>
        /// Filters the inner snapshot; ToArray returns a fixed copy, so later changes to the set
        /// don't show through.
        /// </summary>
        public IEnumerable<HIDConnectionInfo> GetAvailableItems()
        {
            return InnerDiscovery.GetAvailableItems().Where(_filterFunc).ToArray();
        }
        #endregion

        #region Event Handlers ---------------------------------------------------
        /// <summary>
        /// Runs on a thread pool thread, since the inner discovery raises its events there.
        /// </summary>
        void discoveryImpl_ItemArrived(object sender, HIDConnectionInfo e)
        {
            if (PassesFilter(e))
            {
                if (ItemArrived != null) ItemArrived(this, e);
            }
        }

        void discoveryImpl_ItemRemoved(object sender, HIDConnectionInfo e)
        {
            if (PassesFilter(e))
            {
                if (ItemRemoved != null) ItemRemoved(this, e);
            }
        }
        #endregion Event Handlers ------------------------------------------------

        bool PassesFilter(HIDConnectionInfo info)
        {
            if (_validHardwareIDs == null) return true;
            return _validHardwareIDs.Contains(info.HardwareID);
        }

        #region IDisposable Members

        /// <summary>
        /// Only unhooks this instance; the shared inner discovery, its notifier and its timer stay
        /// running for other instances.
        /// </summary>
        public void Dispose()
        {
            InnerDiscovery.ItemArrived -= discoveryImpl_ItemArrived;
            InnerDiscovery.ItemRemoved -= discoveryImpl_ItemRemoved;
        }

        #endregion
    }

    /// <summary>
    /// Pairs a device's vendor and product IDs with its HID path, which is the key for the device
    /// in both discoveries.
    /// </summary>
    public class HIDConnectionInfo
    {
        /// <summary>
        /// Initialize a new instance of <see cref="HIDConnectionInfo"/>
        /// </summary>
        public HIDConnectionInfo(HardwareID hardwareID, string hidPath)
        {
            HardwareID = hardwareID;
            HIDPath = hidPath;
        }

        /// <summary>
        /// Gets the <see cref="HardwareID"/>
        /// </summary>
        public HardwareID HardwareID { get; private set; }

        public string HIDPath { get; private set; }
    }
}
