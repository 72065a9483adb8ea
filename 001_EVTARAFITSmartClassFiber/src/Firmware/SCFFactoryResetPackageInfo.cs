/*
 * Extends the firmware package info for factory reset packages. After the base reads the JSON,
 * every family except P5000i gets one hex entry keyed by the empty string, which carries only the
 * top-level Version.
 */
using System;
using System.Text;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.Devices.Firmware;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using EVTARA.FIT.Logging;
using EVTARA.FIT.SST;

namespace EVTARA.FIT.SmartClassFiber.Firmware
{
	/// <summary>
	/// Contains info about a factory reset package.
	/// </summary>
	public class SCFFactoryResetPackageInfo : SCFFirmwarePackageInfo, ISCFFactoryResetPackageInfo
	{
		public SCFFactoryResetPackageInfo(IPropertyMap packageInfoJson) : base(packageInfoJson) { }

		protected override void PopulateFrom(IPropertyMap packageInfoJson)
		{
			base.PopulateFrom(packageInfoJson);

			if ( Family != FirmwareFamily.P5000i )
			{
				// SmartClass's instead
				var info = new HexFileInfo();
				// Only Version is set on this entry; its path and encryption fields are not filled
				// in here.
				info.Version = MiscUtils.TryParseVersion(packageInfoJson.GetString("Version"));
				HexFileMap.Add(string.Empty, info);
			}
		}
	}
}
