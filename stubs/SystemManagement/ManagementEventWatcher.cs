// Stand-in for System.Management (WMI): an event watcher. It serves the one query the callers make,
// creation events of Win32_USBControllerDevice, from the arrivals on the simulated USB bus; the
// event carries the new association as TargetInstance (Antecedent: the controller, Dependent: the
// device's PnP entity with its instance id).
using System.Threading;
using OSStubs;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; private set; }
    }

    public class ManagementEventWatcher
    {
        private readonly ManagementScope _scope;
        private readonly WqlEventQuery _query;

        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
        {
            _scope = scope;
            _query = query;
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            if (_query.EventClassName == "__InstanceCreationEvent" && _query.Condition != null
                && _query.Condition.IndexOf("Win32_USBControllerDevice", StringComparison.OrdinalIgnoreCase) >= 0)
                SimulatedUsbBus.DeviceArrived += UsbDeviceArrived;
        }

        public void Stop()
        {
            SimulatedUsbBus.DeviceArrived -= UsbDeviceArrived;
        }

        void UsbDeviceArrived(string deviceInstanceId)
        {
            var target = new ManagementBaseObject(
                new PropertyData("Antecedent", @"\\.\" + _scope.Path + @":Win32_USBController.DeviceID=""PCI\\VEN_8086&DEV_1E2D\\3&11583659&0&D0"""),
                new PropertyData("Dependent", @"\\.\" + _scope.Path + @":Win32_PnPEntity.DeviceID=""" + deviceInstanceId.Replace(@"\", @"\\") + @""""));
            var newEvent = new ManagementBaseObject(new PropertyData("TargetInstance", target));
            // WMI raises its events on a thread of its own.
            ThreadPool.QueueUserWorkItem(o =>
            {
                var handler = EventArrived;
                if (handler != null)
                    handler(this, new EventArrivedEventArgs(newEvent));
            });
        }
    }
}
