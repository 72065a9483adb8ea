namespace EVTARA.FIT.SmartClassFiber.Firmware
{
	/// <summary>
	/// Info for the factory reset images
	/// </summary>
	public class FactoryResetImageInfo
	{
		/// <summary>
		/// Values are stored as given. SCFFactoryResetPackage takes Checksum and Offset from fields
		/// of the file name, and the scheme and hash from the package JSON.
		/// </summary>
		public FactoryResetImageInfo(int offset, string checksum, string path, int encryptionScheme, string md5Hash)
		{
			Offset = offset;
			Checksum = checksum;
			Path = path;
			EncryptionScheme = encryptionScheme;
			MD5Hash = md5Hash;
		}

		/// <summary>
		/// Offset
		/// </summary>
		public int Offset { get; private set; }

		/// <summary>
		/// Checksum
		/// </summary>
		public string Checksum { get; private set; }

		/// <summary>
		/// Image path
		/// </summary>
		public string Path { get; private set; }

		/// <summary>
		/// Encryption scheme
		/// </summary>
		public int EncryptionScheme { get; private set; }

		/// <summary>
		/// Hash for files
		/// </summary>
		public string MD5Hash { get; private set; }
	}
}
