namespace EVTARA.FIT.Communication
{
    /// <summary>
    /// A connection that sends and receives whole messages of type T.
    /// </summary>
    public interface IMessageStream<T> : IMessageStream, ISendMessage<T>, IReceiveMessage<T>
    {
    }
}
