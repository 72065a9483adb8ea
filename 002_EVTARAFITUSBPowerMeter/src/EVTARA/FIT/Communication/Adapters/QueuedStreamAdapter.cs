using System;
using System.Collections.Concurrent;
using System.Threading;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.Logging;

namespace EVTARA.FIT.Communication.Adapters
{
    /// <summary>
    /// Hands a stream on, but raises the received messages from a thread of its own, in the order
    /// they came, so that the handlers (parsing, and all that follows from it) never stall the
    /// inner stream's reading. With QueueSentMessages the sent messages go out from a second
    /// thread too. An exception thrown on either thread is reported through ReceiveQueueException
    /// or SendQueueException, and the thread goes on with the next message. Disposing the adapter
    /// disposes the inner stream; when the inner stream is disposed, so is the adapter. Messages
    /// still queued then are dropped.
    /// </summary>
    public class QueuedStreamAdapter<T> : StreamAdapter<T, T>
    {
        private static readonly ILogger Logger = LoggingService.GetLogger(typeof(QueuedStreamAdapter<T>));

        private readonly BlockingCollection<T> _receiveQueue = new BlockingCollection<T>();
        private readonly BlockingCollection<T> _sendQueue = new BlockingCollection<T>();
        private volatile bool _isStopped;

        public QueuedStreamAdapter(IMessageStream<T> innerStream)
        {
            AdaptProtected(innerStream);

            StartThread(() => DrainQueue(_receiveQueue, RaiseOuterMessageReceived, () => ReceiveQueueException), "QueuedStreamAdapter RX " + innerStream.ConnectionString);
            StartThread(() => DrainQueue(_sendQueue, SendNow, () => SendQueueException), "QueuedStreamAdapter TX " + innerStream.ConnectionString);
        }

        #region Queues

        /// <summary>
        /// When true, Send queues the message and returns; the send thread sends it. When false
        /// (at first), Send sends on the caller's thread.
        /// </summary>
        public bool QueueSentMessages { get; set; }

        /// <summary>
        /// Raised on the receive thread when a MessageReceived handler threw.
        /// </summary>
        public event EventHandler<ExceptionEventArgs> ReceiveQueueException;

        /// <summary>
        /// Raised on the send thread when sending a queued message threw.
        /// </summary>
        public event EventHandler<ExceptionEventArgs> SendQueueException;

        static void StartThread(ThreadStart proc, string name)
        {
            var thread = new Thread(proc);
            thread.Name = name;
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Hands each message of a queue on until the adapter stops; an exception is reported
        /// with the event given.
        /// </summary>
        void DrainQueue(BlockingCollection<T> queue, Action<T> handle, Func<EventHandler<ExceptionEventArgs>> report)
        {
            foreach (var msg in queue.GetConsumingEnumerable())
            {
                if (_isStopped)
                    break;
                try
                {
                    handle(msg);
                }
                catch (Exception ex)
                {
                    Report(report(), ex);
                }
            }
        }

        void Report(EventHandler<ExceptionEventArgs> handler, Exception ex)
        {
            if (handler != null)
                handler(this, new ExceptionEventArgs(ex));
            else
                Logger.Warn("Handling a message of " + ConnectionString + " failed", ex);
        }

        void SendNow(T msg)
        {
            var inner = InnerStream;
            if (inner == null)
            {
                Logger.Warn("{0}: no inner stream; message not sent", ConnectionString);
                return;
            }
            inner.Send(msg);
        }

        /// <summary>
        /// Queues the message for the receive thread.
        /// </summary>
        protected override void OnInnerMessageReceived(T msg)
        {
            Enqueue(_receiveQueue, msg);
        }

        static void Enqueue(BlockingCollection<T> queue, T msg)
        {
            try
            {
                queue.Add(msg);
            }
            catch (InvalidOperationException)
            {
                // Stopped meanwhile: the message is dropped.
            }
        }

        /// <summary>
        /// Ends both threads.
        /// </summary>
        void Stop()
        {
            _isStopped = true;
            _receiveQueue.CompleteAdding();
            _sendQueue.CompleteAdding();
        }

        protected override void OnDispose()
        {
            Stop();
        }

        #endregion

        /// <summary>
        /// Ends both threads and lets go of the inner stream without disposing it.
        /// </summary>
        public override void Detach(bool recursive = true)
        {
            Stop();
            base.Detach(recursive);
        }

        /// <summary>
        /// Sends the message, or queues it for the send thread when QueueSentMessages is set.
        /// </summary>
        public override void Send(T msg)
        {
            if (QueueSentMessages)
                Enqueue(_sendQueue, msg);
            else
                SendNow(msg);
        }
    }
}
