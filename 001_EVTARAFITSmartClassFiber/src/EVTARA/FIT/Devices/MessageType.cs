using System;
using System.Linq;

namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// A message name of the older, typed message system (SmartFiberMessageTypes). Each instance
    /// is a name of its own: two instances are never equal, so a MessageType is compared and used
    /// as a dictionary key by reference. It records the payload types its messages carry.
    /// </summary>
    public sealed class MessageType
    {
        #region - Fields -

        private readonly Type[] _payloadTypes;

        #endregion

        #region - Constructors -

        private MessageType(params Type[] payloadTypes)
        {
            _payloadTypes = payloadTypes;
        }

        #endregion

        #region - Definition -

        /// <summary>
        /// A new name whose messages carry no payload.
        /// </summary>
        public static MessageType Define()
        {
            return new MessageType();
        }

        /// <summary>
        /// A new name whose messages carry a <typeparamref name="T"/>.
        /// </summary>
        public static MessageType Define<T>()
        {
            return new MessageType(typeof(T));
        }

        /// <summary>
        /// A new name whose messages carry a <typeparamref name="T1"/> and a
        /// <typeparamref name="T2"/>.
        /// </summary>
        public static MessageType Define<T1, T2>()
        {
            return new MessageType(typeof(T1), typeof(T2));
        }

        #endregion

        /// <summary>
        /// The payload types, e.g. "MessageType&lt;UploadInfo, Byte[]&gt;".
        /// </summary>
        public override string ToString()
        {
            return "MessageType<" + String.Join(", ", _payloadTypes.Select(t => t.Name)) + ">";
        }
    }
}
