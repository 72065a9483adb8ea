namespace EVTARA.FIT.Communication.ObjectProxies
{
    /// <summary>
    /// A message between a device host and a device interface: the header names it (one of the
    /// names of InterfaceMessageMap) and the payload carries its value.
    /// </summary>
    public class InterfaceMessage : Message<string, object>
    {
        public InterfaceMessage(string header)
            : this(header, null, false)
        {
        }

        public InterfaceMessage(string header, object payload)
            : this(header, payload, false)
        {
        }

        public InterfaceMessage(string header, object payload, bool hasError)
            : base(header, payload)
        {
            HasError = hasError;
        }

        /// <summary>
        /// True when the device answered with an error.
        /// </summary>
        public bool HasError { get; private set; }
    }
}
