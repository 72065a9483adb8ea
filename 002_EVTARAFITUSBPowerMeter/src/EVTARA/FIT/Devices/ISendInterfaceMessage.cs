namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// Sends named messages to a device.
    /// </summary>
    public interface ISendInterfaceMessage
    {
        /// <summary>
        /// Returns false when the message could not be sent.
        /// </summary>
        bool SendInterfaceMessage(InterfaceMessage msg);
    }
}
