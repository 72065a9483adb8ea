using System;

namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// How far the device has come in sending a large frame (a still image, a feature map, an
    /// inspection report).
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        /// <param name="position">Bytes sent so far.</param>
        /// <param name="length">Bytes in the whole frame.</param>
        public ProgressEventArgs(int position, int length)
        {
            Position = position;
            Length = length;
        }

        /// <summary>
        /// Bytes sent so far.
        /// </summary>
        public int Position { get; private set; }

        /// <summary>
        /// Bytes in the whole frame.
        /// </summary>
        public int Length { get; private set; }
    }
}
