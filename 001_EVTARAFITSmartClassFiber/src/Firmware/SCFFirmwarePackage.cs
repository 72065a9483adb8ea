using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Collections.ObjectModel;
using System.Globalization;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.Devices.Firmware;
using EVTARA.FIT.Logging;
using EVTARA.FIT.FiberChek;

namespace EVTARA.FIT.SmartClassFiber.Firmware
{
	/// <summary>
	/// Package representing the DOLPHIN's latest released firmware
	/// </summary>
	public class SCFFirmwarePackage : FirmwarePackageBase, ISCFFirmwarePackage
	{
		protected static ILogger Logger = LoggingService.GetLogger(typeof(SCFFirmwarePackage));

		protected HashSet<string> _availableLanguageNames;
		protected SCFFirmwarePackageInfo _info;

		public SCFFirmwarePackage(string zipFilePath) : base(zipFilePath)
		{
			_info = new SCFFirmwarePackageInfo(_packageInfoJson);

			// Names are CultureInfo.Name strings compared case-sensitively, so lookups must use
			// the same spelling, e.g. "zh-CN".
			_availableLanguageNames = new HashSet<string>(_info.AvailableLanguagePacks.Select(c => c.Name));
		}

		/// <summary>
		/// Version of the firmware package's primary HEX component
		/// </summary>
		public Version Version { get { return _info.Version; } }

		/// <summary>
		/// Cultures of all available language packs
		/// </summary>
		public ReadOnlyCollection<CultureInfo> AvailableLanguagePacks { get { return _info.AvailableLanguagePacks; } }

		/// <summary>
		/// Returns the first HEX contained within the firmware package.
		/// </summary>
		/// <returns>firmware HEX bytes</returns>
		public byte[] GetHex()
		{
			// Map order decides which HEX counts as first. An empty map gives null.
			return GetHex(_info.HexFileMap.Values.FirstOrDefault());
		}

		internal byte[] GetHex(HexFileInfo hexInfo)
		{
			if ( hexInfo != null )
			{
				var data = GetComponent(hexInfo.Path);

				// Same rule as GetImage: only scheme 1 is decrypted and hash-checked, and a
				// mismatch returns null.
				if ( hexInfo.EncryptionScheme == 1 )
				{
					// Decrypt file
					var decrypted = Decrypt(data);

					var expectedHash = hexInfo.MD5Hash;
					if ( !MiscUtils.IsNullOrEmpty(expectedHash) )
					{
						if ( !MiscUtils.EqualsIgnoreCase(MiscUtils.ToHexString(ComputeHash(decrypted)), expectedHash) )
						{
							Logger.Warn(string.Format("Failed to decrypt {0}. The checksum does not match the expected value.", hexInfo.Path));
							return null;
						}
					}

					return decrypted;
				}
				else
				{
					return data;
				}
			}
			return null;
		}

		/// <summary>
		/// Gets language pack for the given culture. Returns null if no language pack exists.
		/// </summary>
		/// <returns></returns>
		public virtual LanguagePackData GetLanguagePack(CultureInfo language)
		{
			// HACK: NetFX 4.0 creates China's language code as "zh-CHS", but the package's folder
			// is the c# resource's neutral culture code, which is "zh-CN".
			string languageName = language.Name;
			if (languageName == "zh-CHS")
				languageName = "zh-CN";

			if ( !_availableLanguageNames.Contains(languageName) )
				return null;

			byte[] bitmaps = GetComponent(languageName + @"/bitmaps.dat");
			byte[] fonts = GetComponent(languageName + @"/fonts.dat");
			byte[] strings = GetComponent(languageName + @"/Strings.txt");

			// The returned pack carries the requested culture, not the remapped folder name.
			return new LanguagePackData(bitmaps, fonts, strings, language);
		}

		protected static byte[] Decrypt(byte[] data)
		{
			// Create KEY: First 8 Bytes = Binary value of first 8 bytes of current time; Last 8 bytes = Binary value of first 8 bytes of execution start time
			//       new data buffer:        xxxxxxxx [o][x][x][x][x][x][x][x] (128-bit)

			byte[] aesKeyDataBuffer = new byte[16];

			byte[] currentTime_ = BitConverter.GetBytes(DateTime.Now.ToBinary());
			byte[] executionStartTime = BitConverter.GetBytes(System.Diagnostics.Process.GetCurrentProcess().StartTime.ToBinary());

			Array.Copy(currentTime_, 0, aesKeyDataBuffer, 0, 8);
			Array.Copy(executionStartTime, 0, aesKeyDataBuffer, 8, 8);

			// Compute KEY
			byte[] aesKey = CKSUtil.GetValue(aesKeyDataBuffer);

			// Computer IV by MD5
			byte[] aesIV = ComputeHash(aesKey);

			// Create decryptor using system Key and IV (128-bit for both)
			using (var msDecrypt = new MemoryStream())
			{
				using (var aesAlg = new AesManaged())
				{
					aesAlg.Key = aesKey;
					aesAlg.IV = aesIV;

					// The CryptoStream must be disposed before ToArray so its final padded block
					// is written into msDecrypt.
					using (var decrypto = new CryptoStream(msDecrypt, aesAlg.CreateDecryptor(), CryptoStreamMode.Write))
					{
						decrypto.Write(data, 0, data.Length);
					}
					return msDecrypt.ToArray();
				}
			}
		}

		/// <summary>
		/// Returns the 16-byte MD5 digest; callers compare it as hex text, ignoring case.
		/// </summary>
		protected static byte[] ComputeHash(byte[] data)
		{
			using (var md5 = MD5.Create())
			{
				var hash = md5.ComputeHash(data);
				return hash;
			}
		}
	}
}
