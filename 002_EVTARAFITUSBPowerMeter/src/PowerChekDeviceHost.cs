/*
 * Adds a selected-tip setting to the base OPM host and declares two plain data holders for module
 * and product details. The host builds a SelectedTipProperty over the base's device interface and
 * registers it with the base in its constructor.
 */
namespace EVTARA.FIT.USBPowerMeter
{
    using EVTARA.FIT.DotNetCommons;
    using EVTARA.FIT.Devices;
    using EVTARA.FIT.Communication.Adapters;

    /// <summary>
    /// The host of a PowerChek meter: an <see cref="OPMDeviceHost"/> with the tip selection.
    /// </summary>
    public class PowerChekDeviceHost : OPMDeviceHost
    {
        private SelectedTipProperty _selectedTipProp;

        public PowerChekDeviceHost(IOPMDeviceInterface deviceInterface)
            : base(deviceInterface)
        {
            _selectedTipProp = new SelectedTipProperty(_deviceInterface);
            RegisterMember(_selectedTipProp);
        }

        public int SelectedTipIndex
        {
            // Returns the property's current value, not a fresh query to the meter.
            get { return _selectedTipProp.Value; }
            // Blocks for up to the default wait time; the bool that SetValue returns is not passed
            // on to the caller.
            set { _selectedTipProp.SetValue(WaitTimeOut.Default, value); }
        }
    }

    public class PowerChekBTModuleInfo
    {
        public string DeviceAddress { get; set; }
        public string ControllerID { get; set; }
        public string FirmwareVersion { get; set; }
        public string FirmwareBuild { get; set; }
    }

    public class PowerChekProductInfo
    {
        public int ProductCode { get; set; }
        public int ProductNumber { get; set; }

        public PowerChekProductInfo(int code, int number)
        {
            ProductCode = code;
            ProductNumber = number;
        }
    }
}
