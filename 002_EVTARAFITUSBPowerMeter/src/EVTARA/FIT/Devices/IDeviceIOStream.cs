using System;

namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// A byte stream to a device: writes go out, reads arrive through DataRead.
    /// </summary>
    public interface IDeviceIOStream : IDisposable
    {
        event EventHandler<DataEventArgs> DataRead;
        void Write(byte[] buffer, int offset, int count);
    }

    public class DataEventArgs : EventArgs
    {
        public DataEventArgs(byte[] bytes)
        {
            Bytes = bytes;
        }

        public byte[] Bytes { get; private set; }
    }
}
