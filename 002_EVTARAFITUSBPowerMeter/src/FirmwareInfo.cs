using System;

namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// A firmware image together with its version.
    /// </summary>
    class FirmwareInfo
    {
        public FirmwareInfo(byte[] firmware, Version version)
        {
            Firmware = firmware;
            Version = version;
        }

        public byte[] Firmware { get; set; }

        public Version Version { get; set; }
    }
}
