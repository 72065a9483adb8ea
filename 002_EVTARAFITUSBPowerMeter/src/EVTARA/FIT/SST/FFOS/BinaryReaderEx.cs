/*
 * Reads a string as a flag byte followed by the UTF-8 string only when the flag is true, and null
 * otherwise. Reads date-times from the Int64 that DateTime.ToBinary gives.
 */
using System;
using System.IO;
using System.Text;

namespace EVTARA.FIT.SST.FFOS
{
    /// <summary>
    /// Reads what <see cref="BinaryWriterEx"/> writes.
    /// </summary>
    public class BinaryReaderEx : BinaryReader
    {
        public BinaryReaderEx(Stream input)
            : base(input, Encoding.UTF8)
        {
        }

        public DateTime ReadDateTime()
        {
            return DateTime.FromBinary(ReadInt64());
        }

        public override string ReadString()
        {
            return ReadBoolean() ? base.ReadString() : null;
        }
    }
}
