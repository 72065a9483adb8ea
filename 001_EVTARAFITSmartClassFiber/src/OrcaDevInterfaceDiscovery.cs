/*
 * Turns binary message streams from handset-like main boards into one device host per port, plus
 * optional OPM, PCM and BTM interfaces. It republishes them through three separate discovery
 * interfaces. Each accepted port gets a list in a port-keyed map holding everything created for
 * it, and removal and disposal walk that list; a second map holds only the host. OPM and
 * microscope interfaces are announced through two discovery helpers, and hosts through two private
 * event fields. A change in a host's IsOPMConnected adds or removes its OPM interface after
 * arrival.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.DotNetCommons.Collections;
using EVTARA.FIT.DotNetCommons.Threading;
using EVTARA.FIT.Logging;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.Discovery;
using EVTARA.FIT.Devices;
using EVTARA.FIT.USBPowerMeter;
using EVTARA.FIT.FiberChek.Microscopes;

namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// The discovery interfaces are implemented explicitly, so a caller sees GetAvailableItems and
    /// the arrival and removal events only for the interface it casts this object to.
    /// </summary>
    public class OrcaDevInterfaceDiscovery : 
        IDiscovery<IOPMDeviceInterface>, IDiscovery<IMicroscopeDevInterface>, IOrcaHandsetDevHostDiscovery, IDiscovery<OrcaHandsetDevHost>
    {
        private static ILogger Logger = LoggingService.GetLogger(typeof(OrcaDevInterfaceDiscovery));

        /// <summary>
        /// Both helpers key their items by the interface's ConnectionPathID; PCM and BTM interfaces
        /// share the microscope helper.
        /// </summary>
        private DiscoveryHelper<IOPMDeviceInterface, object> _opmHelper;
        private DiscoveryHelper<IMicroscopeDevInterface, object> _micHelper;
        private COMPortStreamDiscovery _comPortStreamDisco;
        private IDiscovery<ISCFBinaryMsgStream> _msgStreamDisco;
        /// <summary>
        /// For each connection string, this holds every object created for that port: the host
        /// first, then any OPM, PCM or BTM interface in that order.
        /// </summary>
        private AutoAddDictionary<string, List<object>> _portNameToDeviceMap;

        /// <summary>
        /// The events start with an empty handler, so Invoke can be called without a null check
        /// even when nobody has subscribed.
        /// </summary>
        private EventHandler<OrcaHandsetDevHost> _orcaArrivedEvent = new EventHandler<OrcaHandsetDevHost>((c, d) => { });
        private EventHandler<OrcaHandsetDevHost> _orcaRemovedEvent = new EventHandler<OrcaHandsetDevHost>((c, d) => { });
        /// <summary>
        /// Holds one host per port; a second arrival on the same port replaces the earlier entry.
        /// </summary>
        private Dictionary<string, OrcaHandsetDevHost> _orcaDevHostMap;
        private IThreadMarshaller _threadMarshaller;

        public OrcaDevInterfaceDiscovery(IDiscovery<ISCFBinaryMsgStream> msgStreamDisco)
        {
            _opmHelper = new DiscoveryHelper<IOPMDeviceInterface, object>(opm => opm.ConnectionPathID);
            _micHelper = new DiscoveryHelper<IMicroscopeDevInterface, object>(mic => mic.ConnectionPathID);
            _portNameToDeviceMap = new AutoAddDictionary<string, List<object>>();
            _orcaDevHostMap = new Dictionary<string, OrcaHandsetDevHost>();

            _msgStreamDisco = msgStreamDisco;

            // Streams already present are processed before the handlers are attached, so hosts for
            // them are created during construction with no external subscribers yet.
            foreach(ISCFBinaryMsgStream stream in msgStreamDisco.GetAvailableItems() )
            {
                AddMsgStream(stream);
            }

            msgStreamDisco.ItemArrived += new EventHandler<ISCFBinaryMsgStream>(msgStreamDisco_ItemArrived);
            msgStreamDisco.ItemRemoved += new EventHandler<ISCFBinaryMsgStream>(msgStreamDisco_ItemRemoved);

            _threadMarshaller = ThreadMarshallerService.GetThreadMarshaller();
        }

        void msgStreamDisco_ItemArrived(object sender, ISCFBinaryMsgStream e)
        {
            AddMsgStream(e);
        }

        void msgStreamDisco_ItemRemoved(object sender, ISCFBinaryMsgStream e)
        {
            RemoveMsgStream(e);
        }

        /// <summary>
        /// Wraps a raw byte stream in a binary message stream and sends it down the same path as a
        /// discovered message stream.
        /// </summary>
        private void AddByteStream(IMessageStream<byte[]> byteStream)
        {
            AddMsgStream(SCFBinaryMsgStream.Get(byteStream));
        }

        private void AddMsgStream(ISCFBinaryMsgStream msgStream)
        {
            //Handset-like devices are the MainBoards with OC support: Orca or Sardine
            SCFDeviceType devType = msgStream.DeviceType;

            // The filter uses the stream's device type, but the switch below uses the host's
            // DeviceType, which decides which interfaces are created.
            if (devType == SCFDeviceType.HD4i 
                || devType == SCFDeviceType.HD4iP
                || devType == SCFDeviceType.OLP_82
                || devType == SCFDeviceType.OLP_82P
                || devType == SCFDeviceType.FiberChek
                || devType == SCFDeviceType.FVAi_2400
                || devType == SCFDeviceType.FVAi_2400_L
                || devType == SCFDeviceType.FVAi_2200
                || devType == SCFDeviceType.FVAi_2080
                || devType == SCFDeviceType.FVDi_2400
                || devType == SCFDeviceType.FVDi_2400_L
                || devType == SCFDeviceType.FVDi_2200
                || devType == SCFDeviceType.FVDi_2080
                || devType == SCFDeviceType.FVAi_2030
                || devType == SCFDeviceType.Sidewinder
                || devType == SCFDeviceType.FVAm_1000)
            {
                string portName = msgStream.ConnectionString;

                Logger.Debug("Adding message stream: " + portName);
                Logger.Trace("Creating Orca physical device host...");

                OrcaHandsetDevHost orcaDevHost = new OrcaHandsetDevHost(new OrcaDevInterface(msgStream));
                
                Logger.Trace("Orca device type = {0}", orcaDevHost.DeviceType);

                // Both maps are written before the arrival event, so a subscriber can already find
                // the host through GetAvailableItems or TryFindHandset.
                _orcaDevHostMap[portName] = orcaDevHost;
                _portNameToDeviceMap[portName].Add(orcaDevHost);

                bool hasOPM = false;
                bool hasPCM = false;
                bool hasBTM = false;

                // For example, OLP_82P gets both PCM and OPM, and HD4i gets only the host. The
                // FiberChek-family types get a BTM interface plus a property-change subscription,
                // so an OPM reported later can still be added.
                switch (orcaDevHost.DeviceType)
                {
                    case SCFDeviceType.HD4iP:
                        hasPCM = true;
                        break;
                    case SCFDeviceType.HD4i:
                        break;
                    case SCFDeviceType.OLP_82:
                        hasOPM = true;
                        break;
                    case SCFDeviceType.OLP_82P:
                        hasPCM = hasOPM = true;
                        break;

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
                        hasBTM = true;
                        orcaDevHost.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(physicalDevice_PropertyChanged);

                        bool isOPMConnected = orcaDevHost.IsOPMConnected;
                        break;
                }

                Logger.Trace("Notifying arrival of Orca physical device host...");
                // Host arrival is announced before any OPM, PCM or BTM interface is created or
                // added to the helpers.
                _orcaArrivedEvent.Invoke(this, orcaDevHost);

                if (hasOPM)
                {
                    // While the host reports NeedsUpdate, OPM and PCM interfaces are skipped; BTM
                    // interfaces are created regardless.
                    if (!orcaDevHost.NeedsUpdate)
                    {
                        Logger.Trace("Creating Orca OPM device interface...");
                        OrcaOPMDevInterface opm = new OrcaOPMDevInterface(msgStream);
                        // The model info is the device type name with underscores turned into
                        // hyphens, so FVAi_2400_L becomes FVAi-2400-L.
                        opm.SetModelInfo(orcaDevHost.DeviceType.ToString().Replace('_', '-'));
                        _portNameToDeviceMap[portName].Add(opm);
                        _opmHelper.AddItem(opm);
                    }
                    else
                    {
                        Logger.Trace("Orca has OPM but in the middle of FW update.");
                    }
                }

                if (hasPCM)
                {
                    if (!orcaDevHost.NeedsUpdate)
                    {
                        Logger.Trace("Creating Orca PCM device interface");
                        OrcaPCMDevInterface pcm = new OrcaPCMDevInterface(msgStream);
                        pcm.SetModelInfo(orcaDevHost.DeviceType.ToString().Replace('_', '-'));
                        _portNameToDeviceMap[portName].Add(pcm);
                        _micHelper.AddItem(pcm);
                    }
                    else
                    {
                        Logger.Trace("Orca has PCM but in the middle of FW update.");
                    }
                }

                if (hasBTM)
                {
                    Logger.Trace("Creating Orca BTM device interface");
                    OrcaBTMDevInterface btm = new OrcaBTMDevInterface(msgStream);
                    btm.SetModelInfo(orcaDevHost.DeviceType.ToString().Replace('_', '-'));
                    _portNameToDeviceMap[portName].Add(btm);
                    _micHelper.AddItem(btm);
                }
            }
        }

        private void RemoveByteStream(IMessageStream<byte[]> byteStream)
        {
            RemoveMsgStream(byteStream.ConnectionString);
        }

        /// <summary>
        /// Uses the same sixteen-type filter as the add path, then removes by connection string;
        /// other types are ignored.
        /// </summary>
        private void RemoveMsgStream(ISCFBinaryMsgStream msgStream)
        {
            SCFDeviceType devType = msgStream.DeviceType;

            if (devType == SCFDeviceType.HD4i 
                || devType == SCFDeviceType.HD4iP 
                || devType == SCFDeviceType.OLP_82 
                || devType == SCFDeviceType.OLP_82P
                || devType == SCFDeviceType.FiberChek
                || devType == SCFDeviceType.FVAi_2400
                || devType == SCFDeviceType.FVAi_2400_L
                || devType == SCFDeviceType.FVAi_2200
                || devType == SCFDeviceType.FVAi_2080
                || devType == SCFDeviceType.FVDi_2400
                || devType == SCFDeviceType.FVDi_2400_L
                || devType == SCFDeviceType.FVDi_2200
                || devType == SCFDeviceType.FVDi_2080
                || devType == SCFDeviceType.FVAi_2030
                || devType == SCFDeviceType.Sidewinder
                || devType == SCFDeviceType.FVAm_1000)
            {
                RemoveMsgStream(msgStream.ConnectionString);
            }
        }

        /// <summary>
        /// Tears a port down in order: the OPM interface leaves its helper, then the PCM or BTM
        /// interface leaves the microscope helper. The host then unsubscribes, its removal is
        /// announced, and its map entry is dropped before it is disposed. Last, the port's list
        /// goes. Of the objects in the list, only the host is disposed here; a port with no list is
        /// ignored.
        /// </summary>
        private void RemoveMsgStream(string portName)
        {
            Logger.Debug("Removing byte stream: " + portName);

            if (_portNameToDeviceMap.ContainsKey(portName))
            {
                IOPMDeviceInterface opmDevInt = _portNameToDeviceMap[portName].OfType<IOPMDeviceInterface>().SingleOrDefault();

                if (opmDevInt != null)
                {
                    Logger.Trace("Removing Orca OPM device interface..");
                    _opmHelper.RemoveItem(opmDevInt);
                }

                IMicroscopeDevInterface microDevInt = _portNameToDeviceMap[portName].OfType<IMicroscopeDevInterface>().SingleOrDefault();

                if (microDevInt != null)
                {
                    Logger.Trace("Removing microscope device interface...");
                    _micHelper.RemoveItem(microDevInt);
                }

                OrcaHandsetDevHost devHost = _portNameToDeviceMap[portName].OfType<OrcaHandsetDevHost>().SingleOrDefault();

                if (devHost != null)
                {
                    devHost.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(physicalDevice_PropertyChanged);
                    Logger.Trace("Removing Orca physical device host...");
                    // The removal is announced while the host is still in _orcaDevHostMap and
                    // before it is disposed, so subscribers receive a live host.
                    _orcaRemovedEvent.Invoke(this, devHost);
                }

                _orcaDevHostMap.Remove(portName);
                if (devHost != null)
                {
                    devHost.Dispose();
                }

                _portNameToDeviceMap.Remove(portName);
            }
        }

        /// <summary>
        /// A true result from UpdateWifi means the update finished, and an error code of 0 means
        /// success; in either case the host is then reset. A false result is treated as a timeout,
        /// and the host is disposed.
        /// </summary>
        private void RunWifiUpdate(OrcaHandsetDevHost devHost)
        {
            Logger.Debug("Running Wifi update...");

            int wifiErrorCode;
            
            if (devHost.UpdateWifi(out wifiErrorCode))
            {
                if (wifiErrorCode == 0)
                {
                    Logger.Debug("Wifi update successful.");
                }
                else
                {
                    Logger.Warn("Wifi update failed with error code {0}", wifiErrorCode);
                }

                devHost.Reset();
            }
            else
            {
                Logger.Warn("Wifi update timed out! Disposing device.");
                devHost.Dispose();
            }
        }

        /// <summary>
        /// Reacts only to IsOPMConnected. The message stream is looked up again from the message
        /// stream discovery by comparing the host's ConnectionPathID with the streams' connection
        /// strings. When the property becomes true, an OPM interface is created, added to the
        /// port's list and announced. When it becomes false, the first OPM interface is removed
        /// from the list and from the helper.
        /// </summary>
        void physicalDevice_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsOPMConnected")
            {
                //QDevice this method will notify when we create the FVChek Live and Fiber Chek Max OPMs
                OrcaHandsetDevHost devHost = (OrcaHandsetDevHost)sender;
                string cxnString = (string)devHost.ConnectionPathID;

                ISCFBinaryMsgStream msgStream = _msgStreamDisco.GetAvailableItems().FirstOrDefault(m => m.ConnectionString == cxnString);

                if (devHost.IsOPMConnected)
                {
                    Logger.Trace("Creating Orca OPM device interface...");
                    OrcaOPMDevInterface opm = new OrcaOPMDevInterface(msgStream);
                    opm.SetModelInfo(devHost.DeviceType.ToString().Replace('_', '-'));
                    _portNameToDeviceMap[cxnString].Add(opm);
                    _opmHelper.AddItem(opm);
                }
                else
                {
                    if (_portNameToDeviceMap.ContainsKey(cxnString))
                    {
                        IOPMDeviceInterface opmDevInt = _portNameToDeviceMap[cxnString].OfType<IOPMDeviceInterface>().FirstOrDefault();

                        if (opmDevInt != null)
                        {
                            _portNameToDeviceMap[cxnString].Remove(opmDevInt);
                        }

                        _opmHelper.RemoveItem(opmDevInt);
                    }
                }
            }
        }


        /// <summary>
        /// Scans each port's list for this exact object by reference and returns that port's host,
        /// or null when no list holds it.
        /// </summary>
        public OrcaHandsetDevHost TryFindHandset(IDeviceInterface devInt)
        {
            OrcaHandsetDevHost handsetDevHost = null;

            foreach (string portName in _portNameToDeviceMap.Keys)
            { 
                if (_portNameToDeviceMap[portName].FirstOrDefault(o => o == devInt) != null)
                {
                    _orcaDevHostMap.TryGetValue(portName, out handsetDevHost);

                    if (handsetDevHost != null)
                        break;
                }
            }

            return handsetDevHost;
        }


        #region IDiscovery<IOPMDeviceInterface> Members

        /// <summary>
        /// These members forward to _opmHelper, so subscribers attach directly to the helper's
        /// events.
        /// </summary>
        IEnumerable<IOPMDeviceInterface> IDiscovery<IOPMDeviceInterface>.GetAvailableItems()
        {
            return _opmHelper.GetAvailableItems();
        }

        event EventHandler<IOPMDeviceInterface> IDiscovery<IOPMDeviceInterface>.ItemArrived
        {
            add { _opmHelper.ItemArrived += value; }
            remove { _opmHelper.ItemArrived -= value; }
        }

        event EventHandler<IOPMDeviceInterface> IDiscovery<IOPMDeviceInterface>.ItemRemoved
        {
            add { _opmHelper.ItemRemoved += value; }
            remove { _opmHelper.ItemRemoved -= value; }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Stops following the message stream discovery, disposes everything listed under each
        /// port, hosts included, and then empties the lists and the map.
        /// </summary>
        public void Dispose()
        {
            // Unsubscribing works with newly created delegates because delegates compare equal by
            // target and method.
            _msgStreamDisco.ItemArrived -= new EventHandler<ISCFBinaryMsgStream>(msgStreamDisco_ItemArrived);
            _msgStreamDisco.ItemRemoved -= new EventHandler<ISCFBinaryMsgStream>(msgStreamDisco_ItemRemoved);

            if (_comPortStreamDisco != null)
            {
                _comPortStreamDisco.Dispose();
            }

            // An OrcaOpmDevInterface monitors the underlying msg stream when it is arrived and
            // in general assumes that the owner is taking care of disposing the msg stream.
            // In this class, however, the byte and msg streams aren't held onto by the 
            // parent, so to prevent a leak, we must dispose the msg streams here.
            foreach (List<object> deviceList in _portNameToDeviceMap.Values)
            {
                // Objects are disposed in list order, so each port's host is disposed before its
                // interfaces, since the host is always added to the list first.
                foreach (IDisposable disposable in deviceList.OfType<IDisposable>())
                {
                    disposable.Dispose();
                }

                deviceList.Clear();
            }

            _portNameToDeviceMap.Clear();
        }

        #endregion

        #region IDiscovery<IMicroscopeDevInterface> Members

        IEnumerable<IMicroscopeDevInterface> IDiscovery<IMicroscopeDevInterface>.GetAvailableItems()
        {
            return _micHelper.GetAvailableItems();
        }

        event EventHandler<IMicroscopeDevInterface> IDiscovery<IMicroscopeDevInterface>.ItemArrived
        {
            add { _micHelper.ItemArrived += value; }
            remove { _micHelper.ItemArrived -= value; }
        }

        event EventHandler<IMicroscopeDevInterface> IDiscovery<IMicroscopeDevInterface>.ItemRemoved
        {
            add { _micHelper.ItemRemoved += value; }
            remove { _micHelper.ItemRemoved -= value; }
        }

        #endregion

        #region IDiscovery<IOrcaHandsetDevHost> Members

        IEnumerable<OrcaHandsetDevHost> IDiscovery<OrcaHandsetDevHost>.GetAvailableItems()
        {
            // Returns a copy of the hosts, so a caller can iterate it while ports arrive or leave.
            return _orcaDevHostMap.Values.ToArray();
        }

        event EventHandler<OrcaHandsetDevHost> IDiscovery<OrcaHandsetDevHost>.ItemArrived
        {
            // Subscribers are combined into the private delegate field; the initial empty handler
            // stays in place, so Invoke still works after every subscriber has been removed.
            add { _orcaArrivedEvent += value; }
            remove { _orcaArrivedEvent -= value; }
        }

        event EventHandler<OrcaHandsetDevHost> IDiscovery<OrcaHandsetDevHost>.ItemRemoved
        {
            add { _orcaRemovedEvent += value; }
            remove { _orcaRemovedEvent -= value; }
        }

        #endregion

    }
}
