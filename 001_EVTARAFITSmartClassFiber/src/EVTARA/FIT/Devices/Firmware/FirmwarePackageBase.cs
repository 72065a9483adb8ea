using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using EVTARA.FIT.SST;

namespace EVTARA.FIT.Devices.Firmware
{
    /// <summary>
    /// A firmware package: a zip file holding the info entry "PackageInfo.json" at its root and the
    /// package's components (hex images, language files, ...) under their relative paths.
    /// The zip is opened again for each component, so no file handle is held between calls.
    /// </summary>
    public abstract class FirmwarePackageBase : IFirmwarePackage, IFirmwarePackageInfo
    {
        /// <summary>
        /// Name of the zip entry that holds the package info JSON.
        /// </summary>
        public const string PackageInfoEntryName = "PackageInfo.json";

        readonly string _zipFilePath;

        /// <summary>
        /// The package info JSON, read when the package is opened.
        /// </summary>
        protected IPropertyMap _packageInfoJson;

        /// <summary>
        /// Opens the zip and reads its info entry. A zip without one throws InvalidDataException.
        /// </summary>
        protected FirmwarePackageBase(string zipFilePath)
        {
            _zipFilePath = zipFilePath;
            using (var zip = OpenZip(zipFilePath))
            {
                var entry = FindEntry(zip, PackageInfoEntryName);
                if (entry == null)
                    throw new InvalidDataException(string.Format("{0} holds no {1}.", zipFilePath, PackageInfoEntryName));

                var info = new PropertyMap();
                using (var reader = new StreamReader(entry.Open()))
                {
                    SSTUtils.ReadJSON(reader, info);
                }
                _packageInfoJson = info;
            }
            Family = FirmwarePackageInfoBase.ReadFamily(_packageInfoJson);
        }

        public FirmwareFamily Family { get; private set; }

        /// <summary>
        /// The bytes of the named entry, or null when there is none. Separators '\' and '/' are the
        /// same, and the case of the name is ignored, as on the file systems packages are built on.
        /// </summary>
        public byte[] GetComponent(string relativePath)
        {
            using (var zip = OpenZip(_zipFilePath))
            {
                var entry = FindEntry(zip, relativePath);
                if (entry == null)
                    return null;

                using (var stream = entry.Open())
                using (var data = new MemoryStream())
                {
                    stream.CopyTo(data);
                    return data.ToArray();
                }
            }
        }

        static ZipArchive OpenZip(string zipFilePath)
        {
            return new ZipArchive(File.OpenRead(zipFilePath), ZipArchiveMode.Read);
        }

        static ZipArchiveEntry FindEntry(ZipArchive zip, string relativePath)
        {
            string name = relativePath.Replace('\\', '/');
            return zip.Entries.FirstOrDefault(e => string.Equals(e.FullName.Replace('\\', '/'), name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
