using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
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
    public class QueuedStreamAdapter<T> : IMessageStream<T>, IDetachable
    {
        private static readonly ILogger Logger = LoggingService.GetLogger(typeof(QueuedStreamAdapter<T>));

        private readonly object _lock = new object();
        private readonly BlockingCollection<T> _receiveQueue = new BlockingCollection<T>();
        private readonly BlockingCollection<T> _sendQueue = new BlockingCollection<T>();
        private readonly IDictionary<string, object> _properties;
        private IMessageStream<T> _innerStream;
        private volatile bool _isStopped;
        private bool _isDisposed;

        public QueuedStreamAdapter(IMessageStream<T> innerStream)
        {
            _innerStream = innerStream;
            _properties = innerStream.Properties;
            _innerStream.MessageReceived += innerStream_MessageReceived;
            _innerStream.Disposed += innerStream_Disposed;

            StartThread(ReceiveThreadProc, "QueuedStreamAdapter RX " + innerStream.ConnectionString);
            StartThread(SendThreadProc, "QueuedStreamAdapter TX " + innerStream.ConnectionString);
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

        void ReceiveThreadProc()
        {
            foreach (var msg in _receiveQueue.GetConsumingEnumerable())
            {
                if (_isStopped)
                    break;
                try
                {
                    var received = MessageReceived;
                    if (received != null)
                        received(this, msg);
                }
                catch (Exception ex)
                {
                    Report(ReceiveQueueException, ex);
                }
            }
        }

        void SendThreadProc()
        {
            foreach (var msg in _sendQueue.GetConsumingEnumerable())
            {
                if (_isStopped)
                    break;
                try
                {
                    SendNow(msg);
                }
                catch (Exception ex)
                {
                    Report(SendQueueException, ex);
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
            var inner = _innerStream;
            if (inner == null)
            {
                Logger.Warn("{0}: no inner stream; message not sent", ConnectionString);
                return;
            }
            inner.Send(msg);
        }

        void innerStream_MessageReceived(object sender, T msg)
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

        void innerStream_Disposed(object sender, EventArgs e)
        {
            Close(false);
        }

        /// <summary>
        /// Ends both threads and stops listening to the inner stream; returns the inner stream
        /// (null when already done).
        /// </summary>
        IMessageStream<T> Stop()
        {
            IMessageStream<T> inner;
            lock (_lock)
            {
                inner = _innerStream;
                _innerStream = null;
            }
            _isStopped = true;
            _receiveQueue.CompleteAdding();
            _sendQueue.CompleteAdding();
            if (inner != null)
            {
                inner.MessageReceived -= innerStream_MessageReceived;
                inner.Disposed -= innerStream_Disposed;
            }
            return inner;
        }

        void Close(bool disposeInner)
        {
            lock (_lock)
            {
                if (_isDisposed) return;
                _isDisposed = true;
            }

            var inner = Stop();
            if (disposeInner && inner != null)
                inner.Dispose();

            var disposed = Disposed;
            if (disposed != null)
                disposed(this, EventArgs.Empty);
        }

        #endregion

        #region IDetachable Members

        /// <summary>
        /// Ends both threads and lets go of the inner stream without disposing it.
        /// </summary>
        /// <param name="recursive">When true, the inner stream is detached in turn (if it can
        /// be).</param>
        public void Detach(bool recursive = true)
        {
            var detachable = Stop() as IDetachable;
            if (recursive && detachable != null)
                detachable.Detach(true);
        }

        #endregion

        #region IMessageStream<T> Members

        /// <summary>
        /// The inner stream's; null once let go of.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                var inner = _innerStream;
                return inner == null ? null : inner.ConnectionString;
            }
        }

        public ConnectionType ConnectionType
        {
            get
            {
                var inner = _innerStream;
                return inner == null ? ConnectionType.None : inner.ConnectionType;
            }
        }

        public bool Open()
        {
            var inner = _innerStream;
            return inner != null && inner.Open();
        }

        public bool IsOpen
        {
            get
            {
                var inner = _innerStream;
                return inner != null && inner.IsOpen;
            }
        }

        public bool IsDisposed
        {
            get { return _isDisposed; }
        }

        /// <summary>
        /// Sends the message, or queues it for the send thread when QueueSentMessages is set.
        /// </summary>
        public void Send(T msg)
        {
            if (QueueSentMessages)
                Enqueue(_sendQueue, msg);
            else
                SendNow(msg);
        }

        /// <summary>
        /// Raised on the receive thread, once for each message of the inner stream.
        /// </summary>
        public event EventHandler45<T> MessageReceived;

        public event EventHandler Disposed;

        /// <summary>
        /// The inner stream's properties.
        /// </summary>
        public IDictionary<string, object> Properties
        {
            get { return _properties; }
        }

        public void Dispose()
        {
            Close(true);
        }

        #endregion
    }
}
