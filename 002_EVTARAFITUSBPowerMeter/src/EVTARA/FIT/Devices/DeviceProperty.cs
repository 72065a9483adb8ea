using System.Collections.Generic;
using System.Threading;

namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// A device value that can also be set. It asks for the value with the message
    /// <c>msgName</c> (no data) and sets it with the same message (the new value as data).
    /// Messages under the message name or the property's name update the value and end a waiting
    /// call.
    /// </summary>
    public class DeviceProperty<T> : ReadOnlyDeviceProperty<T>
    {
        #region - Constructors -

        /// <param name="name">The property's Name.</param>
        /// <param name="msgName">The message that asks for and sets the value.</param>
        /// <param name="msgSender">Where the property sends.</param>
        public DeviceProperty(string name, string msgName, ISendInterfaceMessage msgSender)
            : base(name, msgName, msgSender)
        {
        }

        /// <param name="abortHandle">When set, every wait of this property ends at once as failed.</param>
        public DeviceProperty(string name, string msgName, ISendInterfaceMessage msgSender, WaitHandle abortHandle)
            : base(name, msgName, msgSender, abortHandle)
        {
        }

        #endregion

        #region - Public Interface -

        /// <summary>
        /// Sends the new value and does not wait; the device's answer updates Value when it comes.
        /// </summary>
        public virtual void RequestSetValue(T value)
        {
            Send(MessageType, value);
        }

        /// <summary>
        /// Sends the new value and waits for the device's answer, which updates Value. Returns false
        /// on timeout, an error answer or an answer of another type. With
        /// <see cref="WaitTimeOut.Never"/> it does not wait and returns whether the value was sent.
        /// </summary>
        public virtual bool SetValue(WaitTimeOut timeOut, T value)
        {
            object reply;
            return SendAndWait(MessageType, value, timeOut, out reply);
        }

        /// <summary>
        /// <see cref="SetValue(WaitTimeOut, T)"/> with a wait in milliseconds.
        /// </summary>
        public bool SetValue(int milliseconds, T value)
        {
            return SetValue((WaitTimeOut)milliseconds, value);
        }

        #endregion

        internal override IEnumerable<object> InputMessageTypes
        {
            get
            {
                return Equals(Name, MessageType) ? new[] { MessageType } : new[] { MessageType, Name };
            }
        }
    }
}
