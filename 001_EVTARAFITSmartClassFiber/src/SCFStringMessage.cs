/*
 * A text exchange with the device: Header carries the command and Payload the response.
 * SCFStringMessage.Parse fills the parts, the error flag and the original line through the
 * internal setters.
 */
using EVTARA.FIT.Communication;

namespace EVTARA.FIT.SmartClassFiber
{
    public class SCFStringMessage : Message<string, string>
    {
        public SCFStringMessage(string header, string payload)
            : base(header, payload)
        { }

        public string Cmd
        {
            get { return base.Header; }
            internal set { base.Header = value; }
        }

        public string Response
        {
            get { return base.Payload; }
            internal set { base.Payload = value; }
        }

        public string[] CmdParts { get; internal set; }

        public string[] ResponseParts { get; internal set; }

        public bool CmdError { get; internal set; }

        public string OriginalString { get; internal set; }
    }
}
