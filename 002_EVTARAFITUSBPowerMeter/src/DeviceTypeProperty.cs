using EVTARA.FIT.Devices;

namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// The meter's type. It starts at the type given (ORCA is known by software) and otherwise
    /// takes the type the device reports; a numeric type code is read as the DeviceType value.
    /// </summary>
    internal class DeviceTypeProperty : ReadOnlyDeviceProperty<DeviceType>
    {
        public DeviceTypeProperty(DeviceType initialType, ISendInterfaceMessage msgSender)
            : base("DeviceType", "DeviceType", msgSender, initialType, initialType != DeviceType.Unknown, null)
        {
        }

        protected override void FirstChanceHandler(ref InterfaceMessage msg)
        {
            if (msg.Data is byte || msg.Data is int)
                msg = new InterfaceMessage(msg.MessageType, (DeviceType)System.Convert.ToInt32(msg.Data), msg.HasError);
        }
    }
}
