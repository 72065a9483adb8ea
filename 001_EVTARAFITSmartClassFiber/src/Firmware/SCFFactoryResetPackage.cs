using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.Devices.Firmware;
using EVTARA.FIT.Logging;
using EVTARA.FIT.SST;

namespace EVTARA.FIT.SmartClassFiber.Firmware
{
	/// <summary>
	/// Package representing the DOLPHIN's latest released firmware
	/// </summary>
	public class SCFFactoryResetPackage : SCFFirmwarePackage, ISCFFactoryResetPackage
	{	
		/// <summary>
		/// The base constructor has already built _info and the language names from the plain
		/// package info; this replaces _info only.
		/// </summary>
		public SCFFactoryResetPackage(string zipFilePath) : base(zipFilePath)
		{
			// The info written for a factory reset package, which also reads its top-level Version
			_info = new SCFFactoryResetPackageInfo(_packageInfoJson);

			var imagesArray = _packageInfoJson.GetPropertyList("Images");

			var imageList = new List<FactoryResetImageInfo>();

			for (int i = 0; i < imagesArray.Count; i++)
			{
				var imageInfo = imagesArray.GetPropertyMap(i);

				// File path
				string path = imageInfo.GetString("Path");

				// File name parsing: eg. "5000i_AA_6194754_enc1.bin", "5000i_AA_6194754_winCE_6194754.nb0"
				string[] fileParts = path.Split('_');
				// The path needs at least three '_' fields or indexing throws. For example,
				// "5000i_AA_6194754_enc1.bin" gives checksum "AA" and offset 6194754.
				string checksum = fileParts[1];
				int offset = MiscUtils.TryParseInt(fileParts[2], 0);

				// Encryption scheme
				int encryptionScheme = imageInfo.GetInt("EncryptionScheme");

				// Hash
				string md5hash = imageInfo.GetString("MD5Hash");

				imageList.Add(new FactoryResetImageInfo(offset, checksum, path, encryptionScheme, md5hash));
			}

			ImageInfos = new ReadOnlyCollection<FactoryResetImageInfo>(imageList);

			// HWCompatVersion
			HWCompatVersion = _packageInfoJson.GetInt("HWCompatVersion");

		}

		/// <summary>
		/// Data about images
		/// </summary>
		public ReadOnlyCollection<FactoryResetImageInfo> ImageInfos { get; private set; }

		/// <summary>
		/// Gets specific indexed image
		/// </summary>
		/// <param name="index">index relative to array index</param>
		/// <returns></returns>
		public byte[] GetImage(int index)
		{
			var info = ImageInfos[index];
			var data = GetComponent(info.Path);

			// Only scheme 1 is decrypted and checked against MD5Hash; any other scheme returns the
			// stored bytes unchanged.
			if (info.EncryptionScheme == 1)
			{
				// Decrypt file
				var decrypted = Decrypt(data);

				var expectedHash = info.MD5Hash;
				// An empty MD5Hash skips the check. A mismatch yields null with a warning rather
				// than an exception.
				if (!MiscUtils.IsNullOrEmpty(expectedHash))
				{
					if (!MiscUtils.EqualsIgnoreCase(MiscUtils.ToHexString(ComputeHash(decrypted)), expectedHash))
					{
						Logger.Warn(string.Format("Failed to decrypt {0}. The checksum does not match the expected value.", info.Path));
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

		public int HWCompatVersion { get; protected set; }
	}
}
