using System.Threading;

namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// A message to the device without data and without an answer.
    /// </summary>
    public class DeviceCommand : DeviceMember
    {
        public DeviceCommand(string name, ISendInterfaceMessage msgSender)
            : base(name, msgSender, null)
        {
        }

        /// <param name="abortHandle">Accepted for the callers' sake; a command never waits.</param>
        public DeviceCommand(string name, ISendInterfaceMessage msgSender, WaitHandle abortHandle)
            : base(name, msgSender, abortHandle)
        {
        }

        /// <summary>
        /// Sends the message.
        /// </summary>
        public void Execute()
        {
            Send(MessageType, null);
        }

        /// <summary>
        /// A command takes no messages.
        /// </summary>
        public override void OnInputMessage(InterfaceMessage msg)
        {
        }
    }
}
