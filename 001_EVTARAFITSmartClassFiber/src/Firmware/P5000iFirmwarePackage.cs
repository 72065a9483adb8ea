/*
 * Chooses the P5000i firmware hex and its version by model from the package info, and replaces
 * both for devices that IsDolphin141 matches. It offers no language packs.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Globalization;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.DotNetCommons.Collections;
using EVTARA.FIT.Devices.Firmware;
using EVTARA.FIT.Logging;

namespace EVTARA.FIT.SmartClassFiber.Firmware
{
	public class P5000iFirmwarePackage : SCFFirmwarePackage, IP5000iFirmwarePackage
	{
		public P5000iFirmwarePackage(string zipFilePath) : base(zipFilePath) { }

		public Version GetVersion(string model, System.Version currentVersion)
		{
			// DOLPHIN 1.4.1-specific fix.
			if ( IsDolphin141(model, currentVersion) )
				return new Version("1.2.0.1063");

			// Any device that is not matched by IsDolphin141 reads its version from the package
			// info's per-model data.
			return _info.GetVersion(model, currentVersion);
		}

		public byte[] GetHex(string model, System.Version currentVersion)
		{
			// DOLPHIN 1.4.1-specific fix.
			if ( IsDolphin141(model, currentVersion) )
				return GetComponent("Dolphin141.hex");

			return GetHex(_info.HexFileMap.Get(model));
		}

		public override LanguagePackData GetLanguagePack(CultureInfo language)
		{
			// Returns null for every culture, so the base class's language-pack lookup is never
			// used here.
			return null;
		}

		private static bool IsDolphin141(string model, System.Version currentVersion)
		{
			if ( model == "P5000i" || model == "P5000i-V" )
			{
				if ( currentVersion.Major == 1 && currentVersion.Minor < 5 && currentVersion.Revision <= 860)
				{
					return true;
				}
			}
			return false;
		}
	}
}
