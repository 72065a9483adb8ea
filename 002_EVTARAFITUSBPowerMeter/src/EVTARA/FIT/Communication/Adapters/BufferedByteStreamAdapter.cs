using System;
using System.Collections.Concurrent;
using System.Threading;
using EVTARA.FIT.Logging;

namespace EVTARA.FIT.Communication.Adapters
{
    /// <summary>
    /// Hands a byte stream on, but raises the received messages from a thread of its own, in the
    /// order they came, so that a slow handler never stalls the inner stream's read loop (used
    /// for Bluetooth links). Sending goes straight to the inner stream. Each received message is
    /// copied before it is queued, as the inner stream may reuse its buffer.
    /// </summary>
    public class BufferedByteStreamAdapter : MessageStreamAdapter
    {
        private static readonly ILogger Logger = LoggingService.GetLogger(typeof(BufferedByteStreamAdapter));

        private readonly BlockingCollection<byte[]> _received = new BlockingCollection<byte[]>();

        public BufferedByteStreamAdapter(IMessageStream<byte[]> innerStream)
        {
            Adapt(innerStream);
            var thread = new Thread(RaiseReceivedMessages);
            thread.Name = "BufferedByteStreamAdapter " + innerStream.ConnectionString;
            thread.IsBackground = true;
            thread.Start();
        }

        protected override void OnInnerMessageReceived(byte[] msg)
        {
            try
            {
                _received.Add(msg == null ? null : (byte[])msg.Clone());
            }
            catch (InvalidOperationException)
            {
                // Disposed meanwhile: the message is dropped.
            }
        }

        /// <summary>
        /// Stops the thread; messages still queued are dropped.
        /// </summary>
        protected override void OnDispose()
        {
            _received.CompleteAdding();
        }

        void RaiseReceivedMessages()
        {
            foreach (var msg in _received.GetConsumingEnumerable())
            {
                if (IsDisposed)
                    break;
                try
                {
                    RaiseMessageReceived(msg);
                }
                catch (Exception ex)
                {
                    // An exception here would end the process, so it is logged and the next
                    // message is raised.
                    Logger.Warn("A MessageReceived handler threw", ex);
                }
            }
        }
    }
}
