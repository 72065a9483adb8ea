using EVTARA.FIT.Communication;

namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// One message of the SCF binary protocol: a header and the raw payload bytes.
    /// </summary>
    /// <remarks>
    /// Received frames carry their frame type as a byte header ('N', 'T', 'V', ...; see
    /// SCFMessageTypes), and the parser's progress notices a ushort (0x5000 | frame type). Sent
    /// messages carry what their sender tags them with: null for command text, a message name such
    /// as "UploadPayload" for raw upload data. The payload is sent as it is.
    /// </remarks>
    public class SCFBinaryMessage : Message<object, byte[]>
    {
        /// <param name="header">The frame type or the sender's tag.</param>
        /// <param name="payload">The payload bytes.</param>
        public SCFBinaryMessage(object header, byte[] payload)
            : base(header, payload)
        {
        }
    }
}
