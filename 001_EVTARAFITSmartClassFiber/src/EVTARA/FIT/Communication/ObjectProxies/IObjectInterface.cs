namespace EVTARA.FIT.Communication.ObjectProxies
{
    /// <summary>
    /// A device interface that speaks in interface messages, with a synchronizer for requests
    /// that wait for their answer.
    /// </summary>
    public interface IObjectInterface : IMessageStream<InterfaceMessage>, IDetachable
    {
        InterfaceMessageSynchronizer Synchronizer { get; }
    }
}
