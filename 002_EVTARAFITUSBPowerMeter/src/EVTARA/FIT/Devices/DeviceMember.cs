using System;
using System.Collections.Generic;
using System.Threading;
using EVTARA.FIT.Logging;

namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// The base of the members a device host registers (properties, functions, commands and
    /// events). A member sends named messages through the ISendInterfaceMessage it was given and
    /// receives, through the host, the messages of its name.
    /// </summary>
    /// <remarks>
    /// A member that waits for a reply does one wait at a time: the send and the wait are done
    /// under one lock, and the wait is armed before the message goes out, so a reply that comes
    /// back at once (even on the sending thread) is not lost. The first message of the member's
    /// name that comes in after the send ends the wait, whether the device sent it as an answer or
    /// on its own.
    /// </remarks>
    public abstract class DeviceMember
    {
        #region - Fields -

        private static readonly ILogger Logger = LoggingService.GetLogger(typeof(DeviceMember));

        /// <summary>
        /// The wait used for <see cref="WaitTimeOut.Default"/>, in milliseconds.
        /// </summary>
        private const int DefaultWaitMilliseconds = 2000;

        private readonly ISendInterfaceMessage _sender;
        private readonly WaitHandle _abortHandle;
        private readonly object _callLock = new object();
        private readonly object _replyLock = new object();
        private readonly ManualResetEvent _replyEvent = new ManualResetEvent(false);
        private bool _waiting;
        private bool _replied;
        private bool _replyOk;
        private object _replyData;

        #endregion

        #region - Constructors -

        /// <param name="messageType">The message name the member sends and receives.</param>
        /// <param name="sender">Where the member sends; null for a member that only receives.</param>
        /// <param name="abortHandle">When set, every wait of this member ends at once as failed;
        /// may be null.</param>
        protected DeviceMember(string messageType, ISendInterfaceMessage sender, WaitHandle abortHandle)
        {
            MessageType = messageType;
            _sender = sender;
            _abortHandle = abortHandle;
        }

        #endregion

        #region - Public Interface -

        /// <summary>
        /// The message name of the member.
        /// </summary>
        public object MessageType { get; private set; }

        /// <summary>
        /// Handles a message of the member's name. The host calls it for each such message.
        /// </summary>
        public abstract void OnInputMessage(InterfaceMessage msg);

        #endregion

        #region - Host Support -

        /// <summary>
        /// The message names the host routes to this member.
        /// </summary>
        internal virtual IEnumerable<object> InputMessageTypes
        {
            get { return new[] { MessageType }; }
        }

        /// <summary>
        /// Called once by <see cref="DeviceHostBase"/>.RegisterMember; a property passes its
        /// changes on to the host through <paramref name="notifyPropertyChanged"/>.
        /// </summary>
        internal virtual void AttachToHost(Action<string> notifyPropertyChanged)
        {
        }

        #endregion

        #region - Sending and Waiting -

        /// <summary>
        /// Sends a message without waiting. Returns false when it could not be sent.
        /// </summary>
        protected bool Send(object messageType, object data)
        {
            return _sender.SendInterfaceMessage(new InterfaceMessage(messageType, data));
        }

        /// <summary>
        /// Sends a message and waits for the next message of the member's name(s), which must end
        /// the wait through <see cref="CompleteWait"/>. Returns true, with the data given there, when
        /// a good reply came in time. With <see cref="WaitTimeOut.Never"/> it does not wait and
        /// returns whether the message was sent, with null data.
        /// </summary>
        protected bool SendAndWait(object messageType, object data, WaitTimeOut timeOut, out object replyData)
        {
            replyData = null;
            int milliseconds = ToMilliseconds(timeOut);
            if (milliseconds == 0)
                return Send(messageType, data);

            lock (_callLock)
            {
                lock (_replyLock)
                {
                    _replyEvent.Reset();
                    _replied = false;
                    _replyOk = false;
                    _replyData = null;
                    _waiting = true;
                }
                try
                {
                    if (!Send(messageType, data))
                    {
                        Logger.Debug("{0}: the message could not be sent.", messageType);
                        return false;
                    }

                    WaitHandle[] handles = _abortHandle == null
                        ? new WaitHandle[] { _replyEvent }
                        : new WaitHandle[] { _replyEvent, _abortHandle };
                    if (WaitHandle.WaitAny(handles, milliseconds) != 0)
                    {
                        Logger.Debug("{0}: no reply within {1} ms.", messageType, milliseconds);
                        return false;
                    }

                    lock (_replyLock)
                    {
                        replyData = _replyData;
                        if (!_replyOk)
                            Logger.Debug("{0}: the device answered with an error or an unexpected value.", messageType);
                        return _replyOk;
                    }
                }
                finally
                {
                    lock (_replyLock)
                    {
                        _waiting = false;
                    }
                }
            }
        }

        /// <summary>
        /// Ends the current wait, if one is armed and not yet ended: <paramref name="ok"/> false
        /// makes it fail.
        /// </summary>
        protected void CompleteWait(bool ok, object data)
        {
            lock (_replyLock)
            {
                if (!_waiting || _replied)
                    return;
                _replied = true;
                _replyOk = ok;
                _replyData = data;
                _replyEvent.Set();
            }
        }

        /// <summary>
        /// True when <paramref name="data"/> is a <typeparamref name="T"/>, or is null and
        /// <typeparamref name="T"/> can hold null.
        /// </summary>
        protected static bool TryGetData<T>(object data, out T value)
        {
            if (data is T)
            {
                value = (T)data;
                return true;
            }
            value = default(T);
            return data == null && (object)default(T) == null;
        }

        /// <summary>
        /// Default gives <see cref="DefaultWaitMilliseconds"/>, Forever -1 (no limit), Never 0;
        /// any other value is a number of milliseconds.
        /// </summary>
        private static int ToMilliseconds(WaitTimeOut timeOut)
        {
            switch (timeOut)
            {
                case WaitTimeOut.Default:
                    return DefaultWaitMilliseconds;
                case WaitTimeOut.Forever:
                    return Timeout.Infinite;
                default:
                    return (int)timeOut;
            }
        }

        #endregion
    }
}
