using System;
using EVTARA.FIT.Devices;

namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// The latest reading. Meters send readings unasked as well as on request; every reading is
    /// raised through <see cref="MessageReceived"/> once it is the Value.
    /// </summary>
    internal class ReadingValuesProperty : ReadOnlyDeviceProperty<IReadingValues>
    {
        /// <param name="deviceTypeProp">Not needed here: the device interfaces decode the readings.</param>
        public ReadingValuesProperty(DeviceTypeProperty deviceTypeProp, ISendInterfaceMessage msgSender)
            : base("ReadingValues", "ReadingValues", msgSender)
        {
        }

        public event Action<IReadingValues> MessageReceived;

        public override void OnInputMessage(InterfaceMessage msg)
        {
            base.OnInputMessage(msg);
            var reading = msg.Data as IReadingValues;
            if (reading != null && !msg.HasError && MessageReceived != null)
                MessageReceived(reading);
        }
    }
}
