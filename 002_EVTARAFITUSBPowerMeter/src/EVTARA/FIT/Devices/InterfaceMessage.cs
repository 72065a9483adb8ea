namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// A message between a device host and its device interface: a name (MessageType) and a
    /// value of the type the name implies.
    /// </summary>
    public class InterfaceMessage
    {
        public InterfaceMessage(object messageType, object data)
            : this(messageType, data, false)
        {
        }

        public InterfaceMessage(object messageType, object data, bool hasError)
        {
            MessageType = messageType;
            Data = data;
            HasError = hasError;
        }

        public object MessageType { get; private set; }

        public object Data { get; private set; }

        /// <summary>
        /// True when the device answered the message with an error.
        /// </summary>
        public bool HasError { get; private set; }

        public override string ToString()
        {
            return MessageType + ": " + Data;
        }
    }
}
