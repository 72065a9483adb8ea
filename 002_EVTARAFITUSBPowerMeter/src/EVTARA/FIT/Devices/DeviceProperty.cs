using System.Collections.Generic;
using System.Threading;

namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// A device value that can also be set. It asks for the value with the message
    /// <c>getName</c> (no data) and sets it with the message <c>setName</c> (the new value as
    /// data). Messages under either name update the value and end a waiting call.
    /// </summary>
    public class DeviceProperty<T> : ReadOnlyDeviceProperty<T>
    {
        #region - Constructors -

        /// <param name="getName">The message that asks for the value; also the property's Name.</param>
        /// <param name="setName">The message that sets the value.</param>
        /// <param name="msgSender">Where the property sends.</param>
        public DeviceProperty(string getName, string setName, ISendInterfaceMessage msgSender)
            : base(getName, setName, msgSender)
        {
        }

        /// <param name="abortHandle">When set, every wait of this property ends at once as failed.</param>
        public DeviceProperty(string getName, string setName, ISendInterfaceMessage msgSender, WaitHandle abortHandle)
            : base(getName, setName, msgSender, abortHandle)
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

        internal override object RequestMessageType
        {
            get { return Name; }
        }

        internal override IEnumerable<object> InputMessageTypes
        {
            get
            {
                return Equals(Name, MessageType) ? new[] { MessageType } : new[] { MessageType, Name };
            }
        }
    }
}
