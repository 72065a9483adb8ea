using System;
using System.Threading;

namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// Sends the message "Echo" with a text, which the device sends back unchanged. Waiting for
    /// the text to come back tells that every command sent before it has been handled.
    /// </summary>
    public class EchoCommand : DeviceMember
    {
        #region - Fields -

        /// <summary>
        /// The message name the command sends and receives.
        /// </summary>
        public const string EchoMessageType = "Echo";

        private readonly object _expectedLock = new object();
        private string _expectedText;

        #endregion

        #region - Constructors -

        /// <param name="msgSender">Where the command sends.</param>
        /// <param name="abortHandle">When set, a waiting Execute ends at once as failed; may be
        /// null.</param>
        public EchoCommand(ISendInterfaceMessage msgSender, WaitHandle abortHandle)
            : base(EchoMessageType, msgSender, abortHandle)
        {
        }

        #endregion

        #region - Public Interface -

        /// <summary>
        /// Sends the text and does not wait for it to come back.
        /// </summary>
        public void Execute(string text)
        {
            Send(MessageType, text);
        }

        /// <summary>
        /// Sends the text and waits up to <paramref name="milliseconds"/> for the device to send
        /// the same text back. Echoes of other texts do not end the wait.
        /// </summary>
        public bool Execute(string text, int milliseconds)
        {
            lock (_expectedLock)
            {
                _expectedText = text;
            }
            object reply;
            return SendAndWait(MessageType, text, (WaitTimeOut)milliseconds, out reply);
        }

        /// <summary>
        /// Ends a waiting Execute when the echoed text is the one it sent.
        /// </summary>
        public override void OnInputMessage(InterfaceMessage msg)
        {
            string text = msg.Data as string;
            if (msg.HasError || text == null)
                return;

            lock (_expectedLock)
            {
                if (!String.Equals(text, _expectedText, StringComparison.Ordinal))
                    return;
            }
            CompleteWait(true, text);
        }

        #endregion
    }
}
