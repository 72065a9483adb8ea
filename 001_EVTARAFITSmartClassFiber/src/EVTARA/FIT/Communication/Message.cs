namespace EVTARA.FIT.Communication
{
    /// <summary>
    /// A message made of a header, which says what the message is, and a payload.
    /// </summary>
    public class Message<THeader, TPayload>
    {
        public Message(THeader header, TPayload payload)
        {
            Header = header;
            Payload = payload;
        }

        public THeader Header { get; protected set; }

        public TPayload Payload { get; protected set; }
    }
}
