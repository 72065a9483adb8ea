/*
 * Adapts a binary message stream to text messages. Incoming binary messages with an 'N' or 'T'
 * byte header are decoded as UTF-8 and split by Parse into command and response. Outgoing messages
 * are joined into one line and sent framed by carriage returns.
 */
using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.Adapters;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.Logging;
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace EVTARA.FIT.SmartClassFiber
{
    public class SCFStringMsgStream : StreamAdapter<SCFStringMessage, SCFBinaryMessage>, ISendMessage<string>
    {
        private static Regex _CmdErrorRegex = new Regex(@"(\?\?)?(?<cmd>.+)\?\?");

        internal static char[] EQUALS_CHAR_ARRAY = new char[] { '=' };
        internal static char[] SPACE_CHAR_ARRAY = new char[] { ' ' };

        public SCFStringMsgStream(IMessageStream<SCFBinaryMessage> innerStream)
        {
            AdaptProtected(innerStream);
        }

        protected override void OnInnerMessageReceived(SCFBinaryMessage msg)
        {
            byte flag = 0;
            // A header that is not a byte leaves the flag at 0, so the message is dropped.
            if (msg.Header is byte)
                flag = (byte)msg.Header;

            // Only process 'N' and 'T' flagged messages, drop the rest
            if (flag == (byte)'N' || flag == (byte)'T')
            {
                OnNotification(Encoding.UTF8.GetString(msg.Payload));
            }
        }

        private void OnNotification(string msg)
        {
            if (msg == null)
                return;

            RaiseOuterMessageReceived(Parse(msg));
        }

        public static SCFStringMessage Parse(string msg)
        {
            string cmd = null;
            string rsp = null;
            bool cmdError = false;

            // Splits at the first '=' only. So "vol = 5 3" gives command "VOL" and response "5 3",
            // and "A=b=c" keeps "b=c" as the response.
            string[] parts = msg.Split(EQUALS_CHAR_ARRAY, 2);
            if (parts.Length == 2)
            {
                cmd = parts[0].Trim().ToUpper();
                rsp = parts[1].Trim();
            }
            else
            {
                // Without '=', a line ending in "??" is a command error: "XYZ??" and "??XYZ??"
                // both give command "XYZ". Any other line becomes the command as received, neither
                // trimmed nor upper-cased, with no response.
                Match match = _CmdErrorRegex.Match(msg);

                if (match.Success && match.Groups.Count > 0)
                {
                    cmd = match.Groups["cmd"].Value.Trim();
                    cmdError = true;
                }
                else
                {
                    cmd = msg;
                }
            }

            SCFStringMessage stringMsg = new SCFStringMessage(cmd, rsp);
            stringMsg.CmdError = cmdError;
            stringMsg.OriginalString = msg;

            // Both part arrays are split on spaces with empty entries removed. Neither is ever
            // null; each is empty when there is no text.
            if (cmd != null)
                stringMsg.CmdParts = cmd.Split(SPACE_CHAR_ARRAY, StringSplitOptions.RemoveEmptyEntries);
            else
                stringMsg.CmdParts = new string[] { };

            if (rsp != null)
                stringMsg.ResponseParts = rsp.Split(SPACE_CHAR_ARRAY, StringSplitOptions.RemoveEmptyEntries);
            else
                stringMsg.ResponseParts = new string[] { };

            return stringMsg;
        }

        public override void Send(SCFStringMessage msg)
        {
            string str = null;
            // If header and payload are both blank, nothing is sent; otherwise the non-blank ones
            // are joined with a space.
            if (!MiscUtils.IsNullOrWhiteSpace(msg.Header))
            {
                if (!MiscUtils.IsNullOrWhiteSpace(msg.Payload))
                    str = msg.Header + " " + msg.Payload;
                else
                    str = msg.Header;
            }
            else if (!MiscUtils.IsNullOrWhiteSpace(msg.Payload))
            {
                str = msg.Payload;
            }

            if (str != null)
                Send(str);
        }

        public void Send(string msg)
        {
            base.InnerStream.Send(new SCFBinaryMessage(null, Encoding.UTF8.GetBytes("\r" + msg + "\r")));
        }
    }
}
