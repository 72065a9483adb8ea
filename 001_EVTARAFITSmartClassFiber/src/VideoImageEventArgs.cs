using System;

namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// Carries an image decoded from a device frame (video, still image, feature map, LCD).
    /// </summary>
    public class VideoImageEventArgs : EventArgs
    {
        public VideoImageEventArgs(VideoImage image)
            : this(image, null)
        {
        }

        /// <param name="image">The decoded image.</param>
        /// <param name="rawData">A copy of the frame as the device sent it, or null.</param>
        public VideoImageEventArgs(VideoImage image, byte[] rawData)
        {
            Image = image;
            RawData = rawData;
        }

        public VideoImage Image { get; private set; }

        /// <summary>
        /// The frame as the device sent it; null when the sender kept no copy.
        /// </summary>
        public byte[] RawData { get; private set; }
    }
}
