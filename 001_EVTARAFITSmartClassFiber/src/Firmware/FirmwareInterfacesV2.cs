using EVTARA.FIT.Devices.Firmware;
using System;
using System.Globalization;
using System.Collections.ObjectModel;

namespace EVTARA.FIT.SmartClassFiber.Firmware
{
    /// <summary>
    /// A full package that also returns the raw hex image and the language pack data for a culture.
    /// </summary>
    public interface ISCFFirmwarePackage : IFirmwarePackage, ISCFFirmwarePackageInfo
    {
       byte[] GetHex();
       LanguagePackData GetLanguagePack(CultureInfo language);
    }

    public interface ISCFFirmwarePackageInfo : IFirmwarePackageInfo
    {
        Version Version { get;}
        ReadOnlyCollection<CultureInfo> AvailableLanguagePacks { get; }
    }

    /// <summary>
    /// An interface for P5000i-type devices that have multiple HEX files packed into a single download package.
    /// </summary>
    public interface IP5000iFirmwarePackageInfo : IFirmwarePackageInfo
    {
        /// <summary>
        /// currentVersion lets an implementation choose by installed version.
        /// SCFFirmwarePackageInfo ignores it.
        /// </summary>
        Version GetVersion(string model, Version currentVersion);
    }

    public interface IP5000iFirmwarePackage : IFirmwarePackage, IP5000iFirmwarePackageInfo
    {
        byte[] GetHex(string model, Version currentVersion);
    }
}
