using System;
using System.Collections.Generic;
using EVTARA.FIT.Communication;

namespace EVTARA.FIT.SmartClassFiber
{
	public class VideoImage : IDisposable
	{
		public byte[] Image;
		public byte SequenceID;
		public int GoodPixels;
		public int BytesPerPixel = 1;
		public int Width;
		public int Height;
		public uint FiberCenterX = ushort.MaxValue;
		public uint FiberCenterY = ushort.MaxValue;
		public uint StillImageRawFocus = ushort.MaxValue;
		public uint FocusQuality;
		public uint FocusHighWaterMark;
		public uint NMPerPixel;

		public int OriginalMessageLength;
		public byte[] OriginalBytes;

		/// <summary>
		/// Initializes the image
		/// </summary>
		/// <param name="width">width</param>
		/// <param name="height">height</param>
		/// <param name="bytesPerPixel">bytesPerPixel</param>
		public VideoImage(int width, int height, int bytesPerPixel)
		{
			Width = width;
			Height = height;
			BytesPerPixel = bytesPerPixel;

			// Make sure multiples of 4 allocated
			int widthMultiple4 = (width % 4 == 0) ? width : width + 4 - (width % 4);

			// Empty image
			Image = ByteArrayPool.Next(widthMultiple4 * Height * BytesPerPixel);
			// Rows are padded to a multiple of 4, e.g. width 638 allocates 640 × Height ×
			// BytesPerPixel. GoodPixels counts pixels written so far.
			GoodPixels = 0;
		}

		/// <summary>
		/// Adds pixels to an image array already created
		/// </summary>
		/// <param name="newPixels"></param>
		public void AddPixels(byte[] newPixels)
		{
			// Avoid out of array range exception by filtering it
			int pixelsToAdd = newPixels.Length / BytesPerPixel;
			// Pixels are appended back to back from GoodPixels, without row padding. A chunk that
			// does not fit is dropped whole, not truncated.
			int remaining = Width * Height - GoodPixels;
			if ( pixelsToAdd <= remaining )
			{
				newPixels.CopyTo(Image, GoodPixels * BytesPerPixel);
				GoodPixels += pixelsToAdd;
			}
		}

		public void Dispose()
		{
		}
	}
}
