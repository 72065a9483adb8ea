using System;
using System.IO;
using System.Text;

namespace EVTARA.FIT.SST.FFOS
{
    /// <summary>
    /// A BinaryWriter that also writes date-times and null strings.
    /// </summary>
    public class BinaryWriterEx : BinaryWriter
    {
        public BinaryWriterEx(Stream output)
            : base(output, Encoding.UTF8)
        {
        }

        public void Write(DateTime value)
        {
            Write(value.ToBinary());
        }

        /// <summary>
        /// A flag byte, then the string when it is not null.
        /// </summary>
        public override void Write(string value)
        {
            Write(value != null);
            if (value != null)
                base.Write(value);
        }
    }
}
