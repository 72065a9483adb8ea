namespace EVTARA.FIT.Communication.ObjectProxies
{
    /// <summary>
    /// Sends interface messages and waits for the answer of the same name (names compared as
    /// they are).
    /// </summary>
    public class InterfaceMessageSynchronizer : MessageSynchronizer<InterfaceMessage, string, object>
    {
        /// <summary>
        /// Sends through the interface and takes the answers from it.
        /// </summary>
        public InterfaceMessageSynchronizer(IObjectInterface objectInterface)
            : this(objectInterface, objectInterface)
        {
        }

        public InterfaceMessageSynchronizer(ISendMessage<InterfaceMessage> sender, IReceiveMessage<InterfaceMessage> receiver)
            : base(sender, receiver, null)
        {
        }
    }
}
