/*
 * Factory reset variant of the P5000i firmware package; it adds no behaviour and passes the zip
 * path to its base.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using EVTARA.FIT.DotNetCommons;
using EVTARA.FIT.Devices.Firmware;
using EVTARA.FIT.Logging;

namespace EVTARA.FIT.SmartClassFiber.Firmware
{
	public class P5000iFactoryResetPackage : P5000iFirmwarePackage, IP5000iFactoryResetPackage
	{
		public P5000iFactoryResetPackage(string zipFilePath) : base(zipFilePath) { }
	}
}
