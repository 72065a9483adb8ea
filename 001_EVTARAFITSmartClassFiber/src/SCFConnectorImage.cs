using System;
using System.IO;
using System.Linq;

namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// Holds a connector image data.
    /// </summary>
    public class SCFConnectorImage
    {
        /// <summary>
        /// Sizes the pixel buffer and center table from the arguments; width * height must fit in
        /// an int.
        /// </summary>
        public SCFConnectorImage(int width, int height, int centerCount)
        {
            Width = width;
            Height = height;
            CenterCount = centerCount;
            Image = new Byte[width * height];
            Centers = new float[centerCount, 2];
        }

        /// <summary>
        /// Width of image in pixels.
        /// </summary>
        public int Width { get; private set; }
        /// <summary>
        /// Height of image in pixels
        /// </summary>
        public int Height { get; private set; }
        /// <summary>
        /// Binary image data, one byte per pixel row major
        /// </summary>
        public byte[] Image { get; private set; }
        /// <summary>
        /// Sets the NM per pixel.
        /// </summary>
        /// <value>The NM per pixel.</value>
        public int NMPerPixel { get; set; }

        /// <summary>
        /// Number of centers (same as number of fibers)
        /// </summary>
        public int CenterCount { get; private set; }
        /// <summary>
        /// Array of X and Y (one row per fiber) in microns. Coordinate system is 
        /// Center of lens and X axis to the right and Y to the top.
        /// </summary>
        public float[,] Centers { get; private set; }

        /// <summary>
        /// Layout, shared with ToBinary: Int32 width, height, nm per pixel and center count, then
        /// count X/Y float pairs, then width * height pixel bytes. A 640 x 480 image with 2 centers
        /// takes 16 + 16 + 307200 = 307232 bytes.
        /// </summary>
        public static SCFConnectorImage FromBinary(byte[] msg)
        {
            try
            {
                using (MemoryStream mStr = new MemoryStream(msg))
                {
                    using (BinaryReader br = new BinaryReader(mStr))
                    {
                        int width = br.ReadInt32();
                        int height = br.ReadInt32();
                        int nmPerPixel = br.ReadInt32();
                        int centerCount = br.ReadInt32();
                        var ret = new SCFConnectorImage(width, height, centerCount);
                        ret.NMPerPixel = nmPerPixel;

                        for (int i = 0; i < centerCount; i++)
                        {
                            ret.Centers[i, 0] = br.ReadSingle();
                            ret.Centers[i, 1] = br.ReadSingle();
                        }
                        mStr.Read(ret.Image, 0, width * height);
                        return ret;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read or allocation failure is logged and reported as null, so callers must
                // check the result.
                SCFMessageProcessor.Logger.Warn("", ex);
            }
            return null;
        }
        /// <summary>
        /// Writes the format FromBinary reads. image must not be null, and exceptions here are not
        /// caught.
        /// </summary>
        public static byte[] ToBinary(SCFConnectorImage image)
        {
            using (MemoryStream mStr = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(mStr))
                {
                    bw.Write(image.Width);
                    bw.Write(image.Height);
                    bw.Write(image.NMPerPixel);
                    bw.Write(image.CenterCount);
                    for (int i = 0; i < image.CenterCount; i++)
                    {
                        bw.Write(image.Centers[i, 0]);
                        bw.Write(image.Centers[i, 1]);
                    }
                    mStr.Write(image.Image, 0, image.Image.Length);
                    return mStr.ToArray();
                }
            }
        }
    }
}
