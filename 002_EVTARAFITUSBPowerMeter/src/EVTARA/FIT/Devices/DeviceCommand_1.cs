using System.Threading;

namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// A message to the device with data of type T and without an answer.
    /// </summary>
    public class DeviceCommand<T> : DeviceMember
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
        /// Sends the message with <paramref name="value"/> as its data.
        /// </summary>
        public void Execute(T value)
        {
            Send(MessageType, value);
        }

        /// <summary>
        /// A command takes no messages.
        /// </summary>
        public override void OnInputMessage(InterfaceMessage msg)
        {
        }
    }
}
