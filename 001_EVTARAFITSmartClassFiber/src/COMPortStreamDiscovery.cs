/*
 * Turns the serial ports reported by an inner USB discovery source into shared COMPortStream
 * objects, and announces their arrival and removal through typed events and IMessageStream<byte[]>
 * events. One static dictionary, keyed by port name and guarded by _SLock, is shared by every
 * instance, so repeated GetStream calls return the same stream until that stream is disposed or
 * removed. Each instance keeps its own set of announced ports, so an arrival is raised only once
 * per port. A stream disposed with a true "LostHeartbeat" property is treated as a device removal.
 * Dispose detaches from the source and the announced streams, then disposes the source if it is
 * disposable.
 */
using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.Streams;
using EVTARA.FIT.DotNetCommons.Collections;
using EVTARA.FIT.Communication.Discovery;
using EVTARA.FIT.Logging;
using System;
using System.Collections.Generic;
using EVTARA.FIT.Devices;
using System.Linq;

namespace EVTARA.FIT.SmartClassFiber
{
    public class COMPortStreamDiscovery : IDiscovery<COMPortStream>, IDisposable, IDiscovery<IMessageStream<byte[]>>
    {
        static ILogger Logger = LoggingService.GetLogger(typeof(COMPortStreamDiscovery));
        private static ILogger UserActionsLogger = LoggingService.GetLogger("UserAction");

        IDiscovery<COMPortInfo> _usbComPortDisco;
        /// <summary>
        /// Ports this instance has announced. A false result from Add marks a repeat arrival, so
        /// ItemArrived fires at most once per port until TryRemoveDevice removes it.
        /// </summary>
        Set<string> _availableCOMPorts = new Set<string>();

        /// <summary>
        /// Static cache shared by every instance, mapping port name to the stream and the hardware
        /// ID it was created with. Read and write it only under _SLock.
        /// </summary>
        private static IDictionary<string, Tuple<COMPortStream, HardwareID>> _Items = new Dictionary<string, Tuple<COMPortStream, HardwareID>>();
        private static object _SLock = new object();

        /// <summary>
        /// Gets/sets a value indicating whether the COM port streams should attempt to use a byte array pool to avoid GC allocations.  Defaults to true, 
        /// which is fine for most cases.  If an external service stores the byte arrays for later consumption (e.g., to read event traces), you should turn
        /// this property off before constructing your device to avoid array reuse.
        /// </summary>
        public static bool UseByteArrayPool
        {
            get;
            set;
        }

        static COMPortStreamDiscovery()
        {
            UseByteArrayPool = true;
        }


        public static COMPortStream GetStream(string portName)
        {
            return GetStream(portName, default(HardwareID));
        }

        /// <summary>
        /// A cached port returns its existing stream and ignores id. Lookup, creation and insertion
        /// all run under the lock, so two threads asking for the same new port get one stream.
        /// </summary>
        private static COMPortStream GetStream(string portName, HardwareID id)
        {
            lock(_SLock)
            {
                if(_Items.ContainsKey(portName))
                    return _Items[portName].Item1;

                var stream = new COMPortStream(portName);
                stream.UseByteArrayPool = UseByteArrayPool;
                stream.ConnectionType = ConnectionType.USB;
                stream.Properties.Add("HardwareID", id);
                stream.Properties.Add("StreamFormat", "SCF");
                stream.Properties.Add("DeviceFamily", SCFUtils.GetDeviceFamily(id));
                // The static handler is subscribed here, before any instance handler, so it runs
                // first when the stream is disposed.
                stream.Disposed += new EventHandler(_Stream_Disposed);

                _Items.Add(portName, Tuple.Create(stream, id));
                return stream;
            }
        }

        static void _Stream_Disposed(object sender, EventArgs e)
        {
            // The cache entry is found only if ConnectionString equals the port name it was stored
            // under.
            RemoveStream((sender as COMPortStream).ConnectionString);
        }

        private static void RemoveStream(string portName)
        {
            lock (_SLock)
            {
                if (_Items.ContainsKey(portName))
                {
                    var stream = _Items[portName].Item1;
                    // The handler is detached before Dispose, so disposing here does not re-enter
                    // _Stream_Disposed.
                    stream.Disposed -= _Stream_Disposed;
                    _Items.Remove(portName);
                    // Skips disposal when the stream already reports itself disposed.
                    if (stream != null && !stream.IsDisposed)
                        stream.Dispose();
                }
            }
        }

        public static HardwareID GetHardwareID(string portName)
        {
            lock (_SLock)
            {
                if (_Items.ContainsKey(portName))
                    return _Items[portName].Item2;
                // Unknown ports yield default(HardwareID) rather than an error.
                return default(HardwareID);
            }
        }


        public COMPortStreamDiscovery(IEnumerable<HardwareID> validHardwareIDs) : this(new USBCOMPortDiscovery(validHardwareIDs)) { }

        public COMPortStreamDiscovery(IDiscovery<COMPortInfo> usbComPortDisco)
        {
            _usbComPortDisco = usbComPortDisco;
            // Ports already present are recorded during construction, before any caller can
            // subscribe, so their ItemArrived events reach no outside listener.
            foreach (var info in _usbComPortDisco.GetAvailableItems())
                TryAddDevice(info);
            _usbComPortDisco.ItemArrived += new EventHandler<COMPortInfo>(usbComPortDisco_ItemArrived);
            _usbComPortDisco.ItemRemoved += usbComPortDisco_ItemRemoved;
        }

        void usbComPortDisco_ItemArrived(object sender, COMPortInfo e)
        {
            TryAddDevice(e);

        }

        void usbComPortDisco_ItemRemoved(object sender, COMPortInfo e)
        {
            TryRemoveDevice(e);
        }

        private void TryAddDevice(COMPortInfo info)
        {
            UserActionsLogger.Info("Device arrived: USB {0}, {1}", info.PortName, info.HardwareID);

            var connection = COMPortStreamDiscovery.GetStream(info.PortName, info.HardwareID);

            if (connection == null)
            {
                Logger.Debug("COM Port {0} detected but another process already has it open. Discarding it.", info.PortName);
                return;
            }

            if (_availableCOMPorts.Add(info.PortName))
            {
                if (ItemArrived != null)
                    ItemArrived(this, connection);

                if (_itemArrived != null)
                    _itemArrived(this, connection);

                // Subscribed only on a first announcement, so each announced stream carries one
                // handler from this instance.
                connection.Disposed += new EventHandler(stream_Disposed);
            }
            else
                Logger.Debug("COM Port {0} already added", info.PortName);
        }

        private void TryRemoveDevice(COMPortInfo info, COMPortStream stream = null)
        {
            UserActionsLogger.Info("Device removed: USB {0}, {1}", info.PortName, info.HardwareID);

            var portName = info.PortName;
            
            // With no stream passed, GetStream may create a new stream for an uncached port, and
            // RemoveStream then disposes it at the end.
            stream = stream ?? COMPortStreamDiscovery.GetStream(info.PortName, info.HardwareID);

            if (stream != null && _availableCOMPorts.Remove(portName))
            {
                if (ItemRemoved != null)
                    ItemRemoved(this, stream);

                if (_itemRemoved != null)
                    _itemRemoved(this, stream);

                stream.Disposed -= stream_Disposed;
            }
            else
            {
                Logger.Debug("Failed to remove COM Port {0}", portName);
            }

            // Drops and disposes the cached stream even when this instance never announced the
            // port.
            COMPortStreamDiscovery.RemoveStream(portName);
        }

        private void stream_Disposed(object sender, EventArgs e)
        {
            // Only a lost heartbeat counts as a removal. Any other disposal leaves the port in
            // _availableCOMPorts.
            if ((sender as COMPortStream).Properties.Get("LostHeartbeat") is bool && (bool)(sender as COMPortStream).Properties.Get("LostHeartbeat"))
            {
                var conString = (sender as COMPortStream).ConnectionString;
                // _Stream_Disposed (subscribed first) has already dropped the cache entry, so the
                // id and the stream removed are the disposed stream's own.
                var id = (sender as COMPortStream).Properties.Get("HardwareID") as HardwareID;
                // Passes the disposed stream itself, because its cache entry is already gone and
                // GetStream would otherwise create a fresh stream.
                TryRemoveDevice(new COMPortInfo(conString, id), sender as COMPortStream);
            }
        }

        public IEnumerable<COMPortStream> GetAvailableItems()
        {
            COMPortStream[] arr = null;

            lock (_SLock)
            {
                // The inner source's current list decides the result, and missing streams are
                // created as a side effect. Unlike TryAddDevice, this neither records ports nor
                // raises events.
                arr = _usbComPortDisco.GetAvailableItems()
                    .Select(info => COMPortStreamDiscovery.GetStream(info.PortName, info.HardwareID))
                    .Where(s => s != null).ToArray();
            }

            return arr;
        }

        public event EventHandler<COMPortStream> ItemArrived;
        public event EventHandler<COMPortStream> ItemRemoved;

        public void Dispose()
        {
            // Removing a new delegate works because delegates compare equal when their target and
            // method match.
            _usbComPortDisco.ItemArrived -= new EventHandler<COMPortInfo>(usbComPortDisco_ItemArrived);
            _usbComPortDisco.ItemRemoved -= usbComPortDisco_ItemRemoved;

            // The shared streams this instance announced outlive it; their disposal no longer
            // concerns it.
            lock (_SLock)
            {
                // Runs under the lock because _Items is shared with other instances.
                foreach (var portName in _availableCOMPorts)
                    if (_Items.ContainsKey(portName))
                        _Items[portName].Item1.Disposed -= stream_Disposed;
            }

            if (_usbComPortDisco is IDisposable)
                (_usbComPortDisco as IDisposable).Dispose();
        }

        IEnumerable<IMessageStream<byte[]>> IDiscovery<IMessageStream<byte[]>>.GetAvailableItems()
        {
            // Returns the same streams, exposed as IMessageStream<byte[]>.
            return GetAvailableItems();
        }

        /// <summary>
        /// Backing delegates for the explicitly implemented events. TryAddDevice and
        /// TryRemoveDevice raise them after the typed events.
        /// </summary>
        event EventHandler<IMessageStream<byte[]>> _itemArrived;
        event EventHandler<IMessageStream<byte[]>> IDiscovery<IMessageStream<byte[]>>.ItemArrived
        {
            add { _itemArrived += value; }
            remove { _itemArrived -= value; }
        }

        event EventHandler<IMessageStream<byte[]>> _itemRemoved;
        event EventHandler<IMessageStream<byte[]>> IDiscovery<IMessageStream<byte[]>>.ItemRemoved
        {
            add { _itemRemoved += value; }
            remove { _itemRemoved -= value; }
        }
    }
}
