using System;
using System.Collections.Generic;
using System.Threading;

namespace EVTARA.FIT.Communication
{
    /// <summary>
    /// Turns a message link into calls that wait for an answer: a received message answers a
    /// waiting caller when its header equals the header the caller waits for (by the comparer
    /// given). Answers are paired with the waiting requests first in, first out: when several
    /// exclusive waits are pending for one header, the first message goes to the oldest.
    /// </summary>
    public class MessageSynchronizer<TMsg, THeader, TPayload> : IDetachable, IDisposable
        where TMsg : Message<THeader, TPayload>
    {
        #region Waiter

        class Waiter : IReceivedMessage<TMsg>
        {
            public Waiter(THeader header, bool exclusive)
            {
                Header = header;
                Exclusive = exclusive;
                Done = new ManualResetEvent(false);
            }

            public THeader Header { get; private set; }
            public bool Exclusive { get; private set; }
            public ManualResetEvent Done { get; private set; }
            public bool Received { get; set; }
            public bool TimedOut { get; set; }
            public TMsg Message { get; set; }
        }

        #endregion

        private readonly List<Waiter> _waiters = new List<Waiter>();
        private readonly IEqualityComparer<THeader> _headerComparer;
        private ISendMessage<TMsg> _sender;
        private IReceiveMessage<TMsg> _receiver;

        #region Constructors

        /// <summary>
        /// Sends on the stream and takes the answers from it.
        /// </summary>
        public MessageSynchronizer(IMessageStream<TMsg> stream, IEqualityComparer<THeader> headerComparer)
            : this(stream, stream, headerComparer)
        {
        }

        /// <summary>
        /// Sends through sender and takes the answers from receiver.
        /// </summary>
        public MessageSynchronizer(ISendMessage<TMsg> sender, IReceiveMessage<TMsg> receiver, IEqualityComparer<THeader> headerComparer)
        {
            _sender = sender;
            _receiver = receiver;
            _headerComparer = headerComparer ?? EqualityComparer<THeader>.Default;
            _receiver.MessageReceived += receiver_MessageReceived;
        }

        #endregion

        /// <summary>
        /// While this handle is set, every wait ends at once as timed out. Null (at first) means
        /// no such handle.
        /// </summary>
        public EventWaitHandle AbortAllWaitHandle { get; set; }

        #region Waiting

        /// <summary>
        /// Sends the message and waits for the message that answers it (one with the same header).
        /// </summary>
        /// <param name="msg">The message to send.</param>
        /// <param name="exclusive">True: the answer is this request's alone and is paired with it
        /// first in, first out. False: the next message of that header is seen, and still goes
        /// to an exclusive wait pending for it.</param>
        /// <param name="timeout">How long to wait (ms); -1 waits for ever, 0 does not wait.</param>
        /// <returns>The answer, or TimedOut with no message.</returns>
        public IReceivedMessage<TMsg> SendAndReceive(TMsg msg, bool exclusive, int timeout)
        {
            // The wait is registered before sending, so an answer that comes at once is not missed.
            var waiter = AddWaiter(msg.Header, exclusive);
            try
            {
                _sender.Send(msg);
            }
            catch
            {
                RemoveWaiter(waiter);
                throw;
            }
            return Wait(waiter, timeout);
        }

        /// <summary>
        /// Waits for the next message with the header, without sending anything.
        /// </summary>
        /// <param name="header">The header waited for.</param>
        /// <param name="exclusive">As for SendAndReceive.</param>
        /// <param name="timeout">How long to wait (ms); -1 waits for ever, 0 does not wait.</param>
        /// <returns>The message, or TimedOut with no message.</returns>
        public IReceivedMessage<TMsg> Receive(THeader header, bool exclusive, int timeout)
        {
            return Wait(AddWaiter(header, exclusive), timeout);
        }

        Waiter AddWaiter(THeader header, bool exclusive)
        {
            var waiter = new Waiter(header, exclusive);
            lock (_waiters)
            {
                _waiters.Add(waiter);
            }
            return waiter;
        }

        void RemoveWaiter(Waiter waiter)
        {
            lock (_waiters)
            {
                _waiters.Remove(waiter);
            }
            waiter.Done.Close();
        }

        IReceivedMessage<TMsg> Wait(Waiter waiter, int timeout)
        {
            var abortHandle = AbortAllWaitHandle;
            if (abortHandle == null)
                waiter.Done.WaitOne(timeout);
            else
                WaitHandle.WaitAny(new WaitHandle[] { waiter.Done, abortHandle }, timeout);

            lock (_waiters)
            {
                // A message that came while the wait was ending still counts.
                if (!waiter.Received)
                    waiter.TimedOut = true;
            }
            RemoveWaiter(waiter);
            return waiter;
        }

        void receiver_MessageReceived(object sender, TMsg msg)
        {
            if (msg == null)
                return;

            lock (_waiters)
            {
                bool taken = false;
                for (int i = 0; i < _waiters.Count; )
                {
                    var waiter = _waiters[i];
                    if ((!waiter.Exclusive || !taken) && _headerComparer.Equals(waiter.Header, msg.Header))
                    {
                        if (waiter.Exclusive)
                            taken = true;
                        waiter.Message = msg;
                        waiter.Received = true;
                        _waiters.RemoveAt(i);
                        waiter.Done.Set();
                    }
                    else
                    {
                        i++;
                    }
                }
            }
        }

        /// <summary>
        /// Ends every pending wait as timed out.
        /// </summary>
        void EndAllWaits()
        {
            lock (_waiters)
            {
                foreach (var waiter in _waiters)
                    waiter.Done.Set();
                _waiters.Clear();
            }
        }

        #endregion

        #region IDetachable, IDisposable Members

        /// <summary>
        /// Stops taking messages from the receiver; pending waits end as timed out.
        /// </summary>
        /// <param name="recursive">When true, the receiver is detached too (if it can be).</param>
        public void Detach(bool recursive = true)
        {
            var receiver = _receiver;
            if (receiver == null)
                return;
            receiver.MessageReceived -= receiver_MessageReceived;
            _receiver = null;
            EndAllWaits();

            var detachable = receiver as IDetachable;
            if (recursive && detachable != null)
                detachable.Detach(true);
        }

        /// <summary>
        /// Stops taking messages; pending waits end as timed out. The link is not disposed.
        /// </summary>
        public void Dispose()
        {
            Detach(false);
        }

        #endregion
    }
}
