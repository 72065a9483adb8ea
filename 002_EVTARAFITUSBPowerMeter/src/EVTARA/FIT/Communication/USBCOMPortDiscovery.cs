using System;
using System.Collections.Generic;
using System.Linq;
using EVTARA.FIT.Communication.Discovery;
using EVTARA.FIT.Devices;
using EVTARA.FIT.Logging;
using OSStubs;

namespace EVTARA.FIT.Communication
{
    /// <summary>
    /// Lists the serial ports of the USB devices whose USB id is one of the given ids, and tells when
    /// such a port arrives or leaves. The ports come from the operating system's list of USB serial
    /// ports (UsbSerialPortList); ItemArrived and ItemRemoved are raised on the thread that changed it.
    /// </summary>
    public class USBCOMPortDiscovery : DiscoveryBase<COMPortInfo, string>, IDisposable
    {
        private static readonly ILogger Logger = LoggingService.GetLogger(typeof(USBCOMPortDiscovery));

        private readonly HardwareID[] _ids;
        private bool _isDisposed;

        public USBCOMPortDiscovery(IEnumerable<HardwareID> ids)
            : base(info => info.PortName)
        {
            _ids = ids.ToArray();
            UsbSerialPortList.PortAdded += portList_PortAdded;
            UsbSerialPortList.PortRemoved += portList_PortRemoved;
            foreach (var port in UsbSerialPortList.GetPorts())
                portList_PortAdded(null, port);
        }

        #region Port list events

        void portList_PortAdded(object sender, UsbSerialPort port)
        {
            var id = Match(port);
            if (id == null) return;
            Logger.Debug("USB serial port {0} arrived ({1})", port.PortName, id);
            AddItem(new COMPortInfo(port.PortName, id));
        }

        void portList_PortRemoved(object sender, UsbSerialPort port)
        {
            var id = Match(port);
            if (id == null) return;
            Logger.Debug("USB serial port {0} removed ({1})", port.PortName, id);
            RemoveItem(new COMPortInfo(port.PortName, id));
        }

        /// <summary>
        /// The wanted id the port's device has, or null when it is not wanted.
        /// </summary>
        private HardwareID Match(UsbSerialPort port)
        {
            return _ids.FirstOrDefault(id => id.VendorID == port.VendorId && id.ProductID == port.ProductId);
        }

        #endregion

        /// <summary>
        /// Stops following the port list. Items already listed stay listed.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            UsbSerialPortList.PortAdded -= portList_PortAdded;
            UsbSerialPortList.PortRemoved -= portList_PortRemoved;
        }
    }
}
