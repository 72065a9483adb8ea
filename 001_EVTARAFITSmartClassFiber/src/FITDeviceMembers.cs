using System;
using System.Collections.Generic;
using System.Threading;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Devices;
using EVTARA.FIT.Logging;

namespace EVTARA.FIT.SmartClassFiber
{
    public abstract class FITDeviceMemberBase<TSend, TReceive> : IFITDeviceMember, IReceiveSCFStringMessage
    {
        /// <summary>
        /// In milliseconds, passed to WaitOne.
        /// </summary>
        const int DEFAULT_WAIT_TIMEOUT = 200;

        protected bool _cmdError;
        protected bool _conversionError;
        protected bool _valueInitialized;

        protected TReceive _receivedValue;
        protected int _defaultWaitTimeout = DEFAULT_WAIT_TIMEOUT;

        #region Abstract Methods

        protected abstract bool ConvertReceivedValue(SCFStringMessage msg, out TReceive rxValue);

        protected abstract string PrepareSentMessage(TSend txValue, bool hasTxValue);

        #endregion

        /// <summary>
        /// Synchronizes our SendAndReceive()'s from being re-entered - this guarantees that the outgoing command gets matched with the next incoming response without another call to SendAndReceive()
        /// interfering.
        /// </summary>
        protected object _sendWaitLock = new object();

        protected ISendMessage<string> _msgSender;
        protected EventWaitHandle _responseWaitHandle;

        public FITDeviceMemberBase(string command)
        {
            Command = command;
            CmdPartsMatchingMode = CmdPartsMatching.All;
        }


        #region IFITDeviceMember Members

        public string Command
        {
            get;
            protected set;
        }

        /// <summary>
        /// Default is All; otherwise this member will only see incoming cmd string up to configured length.
        /// </summary>
        public CmdPartsMatching CmdPartsMatchingMode
        {
            get;
            protected set;
        }

        /// <summary>
        /// How long each send/wait/receive cycle will wait for.
        /// </summary>
        public int DefaultWaitTimeout
        {
            get { return _defaultWaitTimeout; }
            set { _defaultWaitTimeout = value; }
        }

        #endregion

        #region IReceiveSCFStringMessage Members

        public virtual void OnStringMsgReceived(SCFStringMessage msg)
        {
            // The error flags are set before waiters are released, so DoWait sees this reply's
            // outcome.
            _cmdError = msg.CmdError;

            if (_cmdError)
            {
                OnCommandError(msg);
                return;
            }

            TReceive rxValue;

            _conversionError = !ConvertReceivedValue(msg, out rxValue);

            if (_conversionError)
            {
                OnConversionError(msg);
                return;
            }

            // The cached value and initialized flag change before NotifyWaiters, so a released
            // waiter reads the new value.
            TReceive oldValue = _receivedValue;
            _receivedValue = rxValue;
            _valueInitialized = true;

            NotifyWaiters();

            OnConversionSuccess(oldValue, rxValue);
        }

        #endregion

        #region Protected Methods

        protected virtual void OnCommandError(SCFStringMessage msg)
        {
            NotifyWaiters();
        }

        protected virtual void OnConversionError(SCFStringMessage msg)
        {
            NotifyWaiters();
        }

        protected virtual void OnConversionSuccess(TReceive oldValue, TReceive newValue)
        {

        }

        protected void NotifyWaiters()
        {
            if (_responseWaitHandle != null)
                _responseWaitHandle.Set();
        }

        /// <summary>
        /// Sends and waits for a matching response.
        /// </summary>
        protected bool SendAndReceive(TSend txValue, bool hasTxValue, WaitTimeOut timeOut, out TReceive rxValue)
        {
            // The lock covers send and wait, so each reply is consumed by the caller that sent the
            // matching command.
            lock (_sendWaitLock)
            {
                string txMessageCmdStr = PrepareSentMessage(txValue, hasTxValue);

                var actualTimeout = GetActualWaitTime(timeOut);

                // Clear previous wait state so that we can wait properly on this command's response
                ResetWaiters();
                _cmdError = false;
                _conversionError = false;

                _msgSender.Send(txMessageCmdStr);

                return DoWait(actualTimeout, out rxValue);
            }
            
        }

        /// <summary>
        /// Forever maps to -1 (infinite wait) and Never to 0; any other value is cast as
        /// milliseconds, e.g. (WaitTimeOut)500 waits 500 ms.
        /// </summary>
        protected int GetActualWaitTime(WaitTimeOut timeOut)
        {
            int actualTimeout = 0;

            if (timeOut == WaitTimeOut.Default)
                actualTimeout = _defaultWaitTimeout;
            else if (timeOut == WaitTimeOut.Forever)
                actualTimeout = -1;
            else if (timeOut == WaitTimeOut.Never)
                actualTimeout = 0;
            else
                actualTimeout = (int)timeOut;

            return actualTimeout;
        }

        protected void ResetWaiters()
        {
            // The handle is created lazily, so replies arriving before the first send or wait have
            // nothing to signal.
            if (_responseWaitHandle == null)
                _responseWaitHandle = new ManualResetEvent(false);
            _responseWaitHandle.Reset();
        }

        protected bool DoWait(int actualTimeout, out TReceive receivedValue)
        {
            // A zero timeout sends without waiting and reports success with a default value.
            if (actualTimeout != 0)
            {
                bool signalled = _responseWaitHandle.WaitOne(actualTimeout);

                // A signal from an error reply still yields false and a default value.
                if (signalled && _cmdError == false && _conversionError == false)
                {
                    receivedValue = _receivedValue;
                    return true;
                }
                else
                {
                    receivedValue = default(TReceive);
                    return false;
                }
            }
            else
            {
                receivedValue = default(TReceive);
                return true;
            }
        }

        #endregion

        #region Public APIs

        public virtual bool WaitForReceive(WaitTimeOut timeOut, out TReceive rxValue)
        {
            // Only replies arriving after this call complete the wait; this does not take
            // _sendWaitLock.
            ResetWaiters();
            var actualTimeout = GetActualWaitTime(timeOut);
            return DoWait(actualTimeout, out rxValue);
        }

        #endregion
    }

    /// <summary>
    /// Supports "command to device with no value" usage.
    /// </summary>
    public class FITDeviceAction : FITDeviceMemberBase<SVoid, SVoid>
    {
         public FITDeviceAction(string command, ISendMessage<string> msgSender)
            : base(command)
        {
            _msgSender = msgSender;
        }

        protected override bool ConvertReceivedValue(SCFStringMessage msg, out SVoid rxValue)
        {
            return true;         // SVoid; no value to retrieve, but we have gotten acknowledgment of action!
        }

        protected override string PrepareSentMessage(SVoid txValue, bool hasTxValue)
        {
            return Command;      // Nothing more to do; no value to translate or append
        }

        public bool Execute(WaitTimeOut timeOut)
        {
            SVoid rxValue;
            return SendAndReceive(default(SVoid), false, timeOut, out rxValue);
        }
    }

    /// <summary>
    /// Supports "command that takes a value to device" usage.
    /// </summary>
    public class FITDeviceAction<TSend> : FITDeviceMemberBase<TSend, SVoid>
    {
        protected Func<TSend, string> _txConversionFunc;

        public FITDeviceAction(string command, ISendMessage<string> msgSender, Func<TSend, string> txConversionFunc)
            : base(command)
        {
            _msgSender = msgSender;
            _txConversionFunc = txConversionFunc;
        }

        protected override bool ConvertReceivedValue(SCFStringMessage msg, out SVoid rxValue)
        {
            return true;    // SVoid; no value to retrieve, but we have gotten acknowledgment of state change
        }

        protected override string PrepareSentMessage(TSend txValue, bool hasTxValue)
        {
            string txCmd = _txConversionFunc(txValue);

            // The value is appended after one space, e.g. command "LAMBDA" with converted "1310"
            // sends "LAMBDA 1310".
            return Command + " " + txCmd;
        }

        public bool Execute(TSend txValue, WaitTimeOut timeOut)
        {
            SVoid rxValue;
            return SendAndReceive(txValue, true, timeOut, out rxValue);
        }
    }

    /// <summary>
    /// Supports "command that returns response from device" usage.
    /// </summary>
    public class FITDeviceFunction<TReceive> : FITDeviceMemberBase<SVoid, TReceive>
    {
        protected ConversionFunc<TReceive> _rxConversionFunc;

        public FITDeviceFunction(string command, ISendMessage<string> msgSender, ConversionFunc<TReceive> rxConversionFunc)
            : base(command)
        {
            _msgSender = msgSender;
            _rxConversionFunc = rxConversionFunc;
        }

        protected override bool ConvertReceivedValue(SCFStringMessage msg, out TReceive value)
        {
            return _rxConversionFunc(msg, out value);
        }

        protected override string PrepareSentMessage(SVoid txValue, bool hasTxValue)
        {
            return Command;
        }

        public bool Execute(WaitTimeOut timeOut, out TReceive rxValue)
        {
            return SendAndReceive(default(SVoid), false, timeOut, out rxValue);
        }
    }

    /// <summary>
    /// Supports "command that returns response from device" usage, with extra parameter passed to the command.
    /// </summary>
    public class FITDeviceFunction<TSend, TReceive> : FITDeviceMemberBase<TSend, TReceive>
    {
        protected Func<TSend, string> _txConversionFunc;
        protected ConversionFunc<TReceive> _rxConversionFunc;

        public FITDeviceFunction(string command, ISendMessage<string> msgSender, Func<TSend, string> txConversionFunc, ConversionFunc<TReceive> rxConversionFunc)
            : base(command)
        {
            _msgSender = msgSender;
            _txConversionFunc = txConversionFunc;
            _rxConversionFunc = rxConversionFunc;
        }

        protected override bool ConvertReceivedValue(SCFStringMessage msg, out TReceive value)
        {
            return _rxConversionFunc(msg, out value);
        }

        protected override string PrepareSentMessage(TSend txValue, bool hasTxValue)
        {
            var txCmd = _txConversionFunc(txValue);

            return Command + " " + txCmd;
        }

        public bool Execute(TSend txValue, WaitTimeOut timeOut, out TReceive rxValue)
        {
            return SendAndReceive(txValue, true, timeOut, out rxValue);
        }
    }

    /// <summary>
    /// Supports "READ ONLY property" for anyone, with a cached value that is updated whenever a matching response arrives.
    /// 
    /// Note:  This is commonly not as useful as the FITDeviceSettableProperty, because when reading a READ ONLY property, in SCF,
    /// it typically does not perform an internal command - it simply reports what has already fallen out of a successful BIT or Calibration.
    /// </summary>
    public class FITDeviceReadOnlyProperty<T> : FITDeviceMemberBase<T, T>
    {
        protected ConversionFunc<T> _conversionFunc;

        /// <summary>
        /// Never assigned here, so it stays default(T) unless a subclass sets it.
        /// </summary>
        protected T _uninitializedValue;

        protected bool _notifyPropChange;
        protected string _propertyName;
        protected Action<string> _propChangeNotification;

        public FITDeviceReadOnlyProperty(string command, ISendMessage<string> msgSender, ConversionFunc<T> conversionFunc, string propertyName, Action<string> propChangeNotification)
            : base(command)
        {
            _msgSender = msgSender;
            _conversionFunc = conversionFunc;

            _propertyName = propertyName;
            _propChangeNotification = propChangeNotification;
            _notifyPropChange = _propertyName != null && _propChangeNotification != null;

            RxEqualityComparer = EqualityComparer<T>.Default;
        }

        protected override bool ConvertReceivedValue(SCFStringMessage msg, out T value)
        {
            return _conversionFunc(msg, out value);
        }

        protected override string PrepareSentMessage(T txValue, bool hasTxValue)
        {
            return Command;
        }

        #region Public APIs
        public bool ValueInitialized
        {
            get { return _valueInitialized; }
        }

        public T CachedValue
        {
            get { return _receivedValue; }
        }

        /// <summary>
        /// Only the first read queries the device; later reads return the cache until
        /// DumpCachedValue clears it.
        /// </summary>
        public T Value
        {
            get
            {
                T tempVal;
                if (_valueInitialized == false)
                {
                    // We don't have a value from any previous message, so check on that now.
                    if (GetValue((WaitTimeOut)_defaultWaitTimeout, out tempVal) == false)
                        return _uninitializedValue;
                }

                return _receivedValue;
            }
        }

        public bool GetValue(WaitTimeOut timeout, out T rxValue)
        {
            return SendAndReceive(default(T), false, timeout, out rxValue);
        }

        public void DumpCachedValue()
        {
            // The next Value read will query the device again.
            _receivedValue = _uninitializedValue;
            _valueInitialized = false;
        }

        public IEqualityComparer<T> RxEqualityComparer { get; set; }

        #endregion

        protected override void OnConversionSuccess(T oldValue, T newValue)
        {
            if (!_notifyPropChange)
                return;

            // Notification fires only when the value actually changes; the first reply compares
            // against the prior default.
            if (!RxEqualityComparer.Equals(oldValue, newValue))
                _propChangeNotification(_propertyName);
        }
    }

    /// <summary>
    /// Contains a property value in either direction (either a cached value only updated when the
    /// client requests it, or a settable property where we request the device's current setting
    /// as we return the value front the cache).
    /// </summary>
    public class FITDeviceProperty<T> : FITDeviceReadOnlyProperty<T>
    {
        protected Func<T, string> _txConversionFunc;

        public FITDeviceProperty(string command, ISendMessage<string> msgSender, ConversionFunc<T> rxConversionFunc, Func<T, String> txConversionFunc, string propertyName, Action<string> propChangeNotification)
            : base(command, msgSender, rxConversionFunc, propertyName, propChangeNotification)
        {
            _txConversionFunc = txConversionFunc;
            // Copies the comparer instance current at construction; later changes to
            // RxEqualityComparer do not affect it.
            TxEqualityComparer = RxEqualityComparer;
        }

        protected override string PrepareSentMessage(T txValue, bool hasTxValue)
        {
            if (hasTxValue == false)
                return Command;

            string txCmd = _txConversionFunc(txValue);

            return Command + " " + txCmd;
        }

        #region Public APIS
        
        public bool SetValue(WaitTimeOut timeout, T txValue)
        {
            T rxValue;
            // Success also requires that the device echo back the value that was sent.
            return SendAndReceive(txValue, true, timeout, out rxValue) && RxEqualityComparer.Equals(txValue, rxValue);
        }

        public new T Value
        {
            get { return base.Value; }
            set
            {
                // A set is skipped when the cached value already equals the new one; the result of
                // SetValue is discarded.
                if (!_valueInitialized || !TxEqualityComparer.Equals(value, _receivedValue))
                    SetValue((WaitTimeOut)_defaultWaitTimeout, value);
            }
        }

        public IEqualityComparer<T> TxEqualityComparer { get; set; }

        #endregion
    }

    /// <summary>
    /// Supports "SCF Event" receiver.
    /// 
    /// Note:  Events (other than streaming data from a meter's logger) are no longer supported in recent reincarnations
    /// of SCF Firmware; useful for retrocompatibility only.
    /// </summary>
    public class FITDeviceEvent : FITDeviceMemberBase<SVoid, SVoid>
    {
        public FITDeviceEvent(string command)
            : base(command)
        {
        }

        protected override bool ConvertReceivedValue(SCFStringMessage msg, out SVoid rxValue)
        {
            return true;    // SVoid; no value to retrieve, but we have gotten acknowledgment of state change
        }

        protected override string PrepareSentMessage(SVoid txValue, bool hasTxValue)
        {
            // Events are only received; calling SendAndReceive on one throws.
            throw new NotSupportedException();
        }

        public event Action MessageReceived;

        protected override void OnConversionSuccess(SVoid oldValue, SVoid newValue)
        {
            if (MessageReceived != null)
                MessageReceived();
        }
    }

    /// <summary>
    /// Supports "SCF Event" receiver where the Event passes a value along.
    /// 
    /// Note:  Events (other than streaming data from a meter's logger) are no longer supported in recent reincarnations
    /// of SCF Firmware; useful for retrocompatibility only.
    /// </summary>
    public class FITDeviceEvent<TReceive> : FITDeviceMemberBase<SVoid, TReceive>
    {
        protected ConversionFunc<TReceive> _rxConversionFunc;

        public FITDeviceEvent(string command, ConversionFunc<TReceive> rxConversionFunc)
            : base(command)
        {
            _rxConversionFunc = rxConversionFunc; // Must not be null for event members
        }

        protected override bool ConvertReceivedValue(SCFStringMessage msg, out TReceive rxValue)
        {
            return _rxConversionFunc(msg, out rxValue);         // We have gotten value as part of event!
        }

        protected override string PrepareSentMessage(SVoid txValue, bool hasTxValue)
        {
            throw new NotSupportedException();
        }

        public event Action<TReceive> MessageReceived;

        protected override void OnConversionSuccess(TReceive oldValue, TReceive newValue)
        {
            if (MessageReceived != null)
                MessageReceived(newValue);
        }
    }
}
