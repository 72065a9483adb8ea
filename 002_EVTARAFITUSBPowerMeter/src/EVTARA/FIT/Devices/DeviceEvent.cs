using System;

namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// A message the device sends on its own, without data that matters.
    /// </summary>
    public class DeviceEvent : DeviceMember
    {
        public DeviceEvent(string name)
            : base(name, null, null)
        {
        }

        /// <summary>
        /// Raised, on the thread that delivered the message, for each message of the event's name
        /// that is not an error answer.
        /// </summary>
        public event Action MessageReceived;

        public override void OnInputMessage(InterfaceMessage msg)
        {
            if (msg.HasError)
                return;

            Action handler = MessageReceived;
            if (handler != null)
                handler();
        }
    }
}
