using System;
using System.Collections.Generic;
using System.Threading;

namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// A value held by the device. The property asks for it with its message (no data) and keeps
    /// the value of every message of that name that comes in, asked for or not.
    /// </summary>
    public class ReadOnlyDeviceProperty<T> : DeviceMember
    {
        #region - Fields -

        /// <summary>
        /// The last value received.
        /// </summary>
        protected T _returnedValue;

        /// <summary>
        /// The value PropertyChanged last reported; a new value raises PropertyChanged only when it
        /// differs from this one.
        /// </summary>
        protected T _oldValue;

        #endregion

        #region - Constructors -

        /// <param name="name">The property's name, given in PropertyChangedEventArgs and passed to
        /// the host's PropertyChanged.</param>
        /// <param name="msgName">The message that asks for and carries the value.</param>
        /// <param name="msgSender">Where the property sends.</param>
        public ReadOnlyDeviceProperty(string name, string msgName, ISendInterfaceMessage msgSender)
            : this(name, msgName, msgSender, default(T), false, null)
        {
        }

        /// <param name="abortHandle">When set, every wait of this property ends at once as failed.</param>
        public ReadOnlyDeviceProperty(string name, string msgName, ISendInterfaceMessage msgSender, WaitHandle abortHandle)
            : this(name, msgName, msgSender, default(T), false, abortHandle)
        {
        }

        /// <param name="initialValue">The value held until the device sends one; ValueInitialized
        /// stays false.</param>
        public ReadOnlyDeviceProperty(string name, string msgName, ISendInterfaceMessage msgSender, T initialValue,
                                      WaitHandle abortHandle)
            : this(name, msgName, msgSender, initialValue, false, abortHandle)
        {
        }

        /// <param name="initialValue">The value held until the device sends one.</param>
        /// <param name="initialized">The starting ValueInitialized.</param>
        public ReadOnlyDeviceProperty(string name, string msgName, ISendInterfaceMessage msgSender, T initialValue,
                                      bool initialized, WaitHandle abortHandle)
            : base(msgName, msgSender, abortHandle)
        {
            Name = name;
            _returnedValue = initialValue;
            _oldValue = initialValue;
            ValueInitialized = initialized;
        }

        #endregion

        #region - Public Interface -

        /// <summary>
        /// Raised, on the thread that delivered the message, when a received value differs from the
        /// one last reported.
        /// </summary>
        public event PropertyChangeEventHandler<T> PropertyChanged;

        public string Name { get; private set; }

        /// <summary>
        /// The last value received (or the initial value). Reading it sends nothing.
        /// </summary>
        public T Value
        {
            get { return _returnedValue; }
        }

        /// <summary>
        /// True once a value has been received (or given as initialized).
        /// </summary>
        public bool ValueInitialized { get; protected set; }

        /// <summary>
        /// True when the last message of the property's name was an error answer.
        /// </summary>
        public bool ReturnedError { get; private set; }

        /// <summary>
        /// Asks the device for the value and does not wait; the answer updates Value when it comes.
        /// </summary>
        public void RequestValue()
        {
            Send(MessageType, null);
        }

        /// <summary>
        /// Asks the device for the value and waits for it. On success <paramref name="value"/> is
        /// the value received (with <see cref="WaitTimeOut.Never"/>, which does not wait, the
        /// current Value); on failure (timeout, error answer, a value of another type) it is
        /// default(T).
        /// </summary>
        public bool GetValue(WaitTimeOut timeOut, out T value)
        {
            object reply;
            bool success = SendAndWait(MessageType, null, timeOut, out reply);
            value = !success ? default(T) : timeOut != WaitTimeOut.Never ? (T)reply : _returnedValue;
            return success;
        }

        /// <summary>
        /// <see cref="GetValue(WaitTimeOut, out T)"/> with a wait in milliseconds.
        /// </summary>
        public bool GetValue(int milliseconds, out T value)
        {
            return GetValue((WaitTimeOut)milliseconds, out value);
        }

        /// <summary>
        /// Marks the value as not received, so that callers that check ValueInitialized ask the
        /// device again. Value keeps the last value.
        /// </summary>
        public void ClearCachedValue()
        {
            ValueInitialized = false;
        }

        /// <summary>
        /// Takes a message of the property's name: first <see cref="FirstChanceHandler"/>; then an
        /// error answer sets ReturnedError and fails a waiting call; a value of type T becomes the
        /// Value (raising PropertyChanged when it changed) and ends a waiting call; any other value
        /// fails a waiting call.
        /// </summary>
        public override void OnInputMessage(InterfaceMessage msg)
        {
            FirstChanceHandler(ref msg);

            ReturnedError = msg.HasError;
            T value;
            if (msg.HasError || !TryGetData(msg.Data, out value))
            {
                CompleteWait(false, null);
                return;
            }

            try
            {
                _returnedValue = value;
                ValueInitialized = true;
                if (!EqualityComparer<T>.Default.Equals(value, _oldValue))
                {
                    T oldValue = _oldValue;
                    _oldValue = value;
                    PropertyChangeEventHandler<T> handler = PropertyChanged;
                    if (handler != null)
                        handler(this, new PropertyChangedEventArgs<T>(Name, oldValue, value));
                }
            }
            finally
            {
                CompleteWait(true, value);
            }
        }

        #endregion

        #region - Subclass Support -

        /// <summary>
        /// The handlers now subscribed to PropertyChanged, for subclasses that raise it themselves.
        /// </summary>
        protected IEnumerable<Delegate> _propertyChangedHandlers
        {
            get
            {
                PropertyChangeEventHandler<T> handler = PropertyChanged;
                return handler == null ? new Delegate[0] : handler.GetInvocationList();
            }
        }

        /// <summary>
        /// Called first for each message of the property's name(s); a subclass may replace the
        /// message.
        /// </summary>
        protected virtual void FirstChanceHandler(ref InterfaceMessage msg)
        {
        }

        internal override void AttachToHost(Action<string> notifyPropertyChanged)
        {
            PropertyChanged += (sender, e) => notifyPropertyChanged(Name);
        }

        #endregion
    }
}
