using EVTARA.FIT.Devices;

namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// Fetches one of the records stored on the meter, by its index ("StoredValue").
    /// </summary>
    internal class StoredReadingFunction : DeviceFunction<IReadingValues, byte>
    {
        /// <param name="deviceTypeProp">Not needed here: the device interfaces decode the records.</param>
        public StoredReadingFunction(DeviceTypeProperty deviceTypeProp, ISendInterfaceMessage msgSender)
            : base("StoredValue", msgSender)
        {
        }
    }
}
