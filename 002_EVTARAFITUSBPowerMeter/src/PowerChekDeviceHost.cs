namespace EVTARA.FIT.USBPowerMeter
{
    using EVTARA.FIT.DotNetCommons;
    using EVTARA.FIT.Devices;
    using EVTARA.FIT.Communication.Adapters;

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
