namespace EVTARA.FIT.Communication
{
    /// <summary>
    /// Sends messages of type T.
    /// </summary>
    public interface ISendMessage<T>
    {
        void Send(T msg);
    }
}
