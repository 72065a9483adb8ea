using System.IO.Compression;
using System.Globalization;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.Devices.Firmware;
using EVTARA.FIT.Logging;

namespace EVTARA.FIT.SmartClassFiber.Firmware
{
	/// <summary>
	/// Contains information for a language pack.
	/// </summary>
	public class LanguagePackData
	{
		/// <summary>
		/// Arrays are kept as passed. Language is the culture the caller asked for, which may
		/// differ from the folder the data was read from (zh-CHS is read from zh-CN).
		/// </summary>
		public LanguagePackData(byte[] bitmaps, byte[] fonts, byte[] strings, CultureInfo language)
		{
			Bitmaps = bitmaps;
			Fonts = fonts;
			Strings = strings;
			Language = language;
		}

		/// <summary>
		/// Bitmap dat
		/// </summary>
		public byte[] Bitmaps { get; private set; }

		/// <summary>
		/// Fonts dat
		/// </summary>
		public byte[] Fonts { get; private set; }

		/// <summary>
		/// Language strings TXT
		/// </summary>
		public byte[] Strings { get; private set; }

		/// <summary>
		/// Culture
		/// </summary>
		public CultureInfo Language { get; private set; }
	}
}
