namespace EVTARA.FIT.SST.FFOS
{
    /// <summary>
    /// A type that writes itself with a <see cref="BinaryWriterEx"/>; by convention it also has a
    /// constructor that takes a <see cref="BinaryReaderEx"/> and reads the same fields back.
    /// </summary>
    public interface IFASTSerializable
    {
        void FASTSerialize(BinaryWriterEx writer);
    }
}
