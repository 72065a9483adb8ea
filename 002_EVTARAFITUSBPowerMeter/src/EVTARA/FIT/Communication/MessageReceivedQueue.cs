using System.Collections.Generic;
using System.Threading;

namespace EVTARA.FIT.Communication
{
    /// <summary>
    /// A message taken from a <see cref="MessageReceivedQueue{T}"/>, or a timeout.
    /// </summary>
    public interface IReceivedMessage<T>
    {
        bool TimedOut { get; }
        T Message { get; }
    }

    /// <summary>
    /// Queues the messages a stream receives, so that a caller can read them one at a time.
    /// </summary>
    public class MessageReceivedQueue<T>
    {
        class ReceivedMessage : IReceivedMessage<T>
        {
            public bool TimedOut { get; set; }
            public T Message { get; set; }
        }

        private readonly Queue<T> _queue = new Queue<T>();
        private IMessageStream<T> _stream;

        public MessageReceivedQueue(IMessageStream<T> stream)
        {
            _stream = stream;
            _stream.MessageReceived += stream_MessageReceived;
        }

        void stream_MessageReceived(object sender, T msg)
        {
            lock (_queue)
            {
                _queue.Enqueue(msg);
                Monitor.PulseAll(_queue);
            }
        }

        /// <summary>
        /// Takes the oldest message, waiting up to the timeout (ms) for one to come.
        /// </summary>
        public IReceivedMessage<T> ReceiveNext(int timeout)
        {
            lock (_queue)
            {
                if (_queue.Count == 0)
                    Monitor.Wait(_queue, timeout);
                if (_queue.Count == 0)
                    return new ReceivedMessage { TimedOut = true };
                return new ReceivedMessage { Message = _queue.Dequeue() };
            }
        }

        /// <summary>
        /// Stops queueing. The stream is disposed too when disposeStream is true.
        /// </summary>
        public void Detach(bool disposeStream)
        {
            if (_stream == null) return;
            _stream.MessageReceived -= stream_MessageReceived;
            if (disposeStream) _stream.Dispose();
            _stream = null;
        }
    }
}
