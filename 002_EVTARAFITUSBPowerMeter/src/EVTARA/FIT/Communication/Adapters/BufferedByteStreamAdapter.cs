namespace EVTARA.FIT.Communication.Adapters
{
    /// <summary>
    /// Hands a byte stream on, but raises the received messages from a thread of its own, in the
    /// order they came, so that a slow handler never stalls the inner stream's read loop (used
    /// for Bluetooth links). Each received message is copied before it is queued, as the inner
    /// stream may reuse its buffer.
    /// </summary>
    public class BufferedByteStreamAdapter : QueuedStreamAdapter<byte[]>
    {
        public BufferedByteStreamAdapter(IMessageStream<byte[]> innerStream)
            : base(innerStream)
        {
        }

        protected override void OnInnerMessageReceived(byte[] msg)
        {
            base.OnInnerMessageReceived(msg == null ? null : (byte[])msg.Clone());
        }
    }
}
