using System;
using System.Text;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.Logging;

namespace EVTARA.FIT.Communication.Adapters
{
    /// <summary>
    /// Hands a byte stream on unchanged and writes each message sent through it, and each message
    /// the inner stream receives, to the named logger at Debug level, one line a message:
    /// LoggedMessagePrefix, then "TX " or "RX ", then the bytes.
    /// </summary>
    public class ByteStreamLoggingAdapter : MessageStreamAdapter
    {
        private readonly ILogger _logger;

        public ByteStreamLoggingAdapter(IMessageStream<byte[]> innerStream, string loggerName)
        {
            _logger = LoggingService.GetLogger(loggerName);
            IsEnabled = true;
            LoggedMessagePrefix = String.Empty;
            Adapt(innerStream);
        }

        #region Settings

        /// <summary>
        /// While false nothing is logged. True at first.
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Bytes written as hex ("0A 1B ...") when true, as ASCII text when false.
        /// </summary>
        public bool FormatAsHex { get; set; }

        /// <summary>
        /// When true, a message that is all ASCII text (printable, tab, CR, LF) is written as text
        /// even when FormatAsHex is set, so that only the other messages are written as hex.
        /// </summary>
        public bool FilterNonASCIIArrays { get; set; }

        /// <summary>
        /// Characters cut from both ends of a message before it is written (text or hex).
        /// </summary>
        public char[] TrimChars { get; set; }

        /// <summary>
        /// At most this many bytes of a message are written, followed by the full length; 0 or
        /// less writes them all.
        /// </summary>
        public int MaxArrayLength { get; set; }

        /// <summary>
        /// Starts each logged line. Empty at first.
        /// </summary>
        public string LoggedMessagePrefix { get; set; }

        /// <summary>
        /// When set, a message for which it returns false is not logged.
        /// </summary>
        public Func<byte[], bool> FilterFunction { get; set; }

        #endregion

        #region Logging

        public override void Send(byte[] msg)
        {
            Log("TX ", msg);
            base.Send(msg);
        }

        protected override void OnInnerMessageReceived(byte[] msg)
        {
            Log("RX ", msg);
            base.OnInnerMessageReceived(msg);
        }

        void Log(string direction, byte[] msg)
        {
            if (!IsEnabled || LoggingService.MinimumLevel > LogLevel.Debug)
                return;
            var filter = FilterFunction;
            if (filter != null && !filter(msg))
                return;

            _logger.Debug("{0}{1}{2}", LoggedMessagePrefix, direction, Format(msg));
        }

        string Format(byte[] msg)
        {
            if (msg == null)
                return "(null)";

            int start = 0;
            int end = msg.Length;
            var trimChars = TrimChars;
            if (trimChars != null)
            {
                while (start < end && Array.IndexOf(trimChars, (char)msg[start]) >= 0)
                    start++;
                while (end > start && Array.IndexOf(trimChars, (char)msg[end - 1]) >= 0)
                    end--;
            }

            int count = end - start;
            if (MaxArrayLength > 0 && count > MaxArrayLength)
                count = MaxArrayLength;
            var bytes = new byte[count];
            Array.Copy(msg, start, bytes, 0, count);

            bool asHex = FormatAsHex && !(FilterNonASCIIArrays && IsAsciiText(bytes));
            string text = asHex ? MiscUtils.ToHexString(bytes, " ") : Encoding.ASCII.GetString(bytes);
            if (count < end - start)
                text += String.Format(" ... ({0} bytes)", msg.Length);
            return text;
        }

        static bool IsAsciiText(byte[] bytes)
        {
            foreach (var b in bytes)
            {
                if ((b < 0x20 || b > 0x7E) && b != '\t' && b != '\r' && b != '\n')
                    return false;
            }
            return true;
        }

        #endregion
    }
}
