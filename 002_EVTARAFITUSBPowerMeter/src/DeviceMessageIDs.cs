/*
 * Holds the one-byte message IDs exchanged with the power meters, plus an enumeration of meter
 * models. Request and response IDs are paired by name. Most pairs share one byte, while a few
 * responses sit one above their request. These are internal consts, so their values are built into
 * the code of this assembly, and changing one means rebuilding it.
 */
namespace EVTARA.FIT.USBPowerMeter
{
    internal static class DeviceMessageIDs
    {
        public const byte BootPowerChek = 0xAA;
        
        public const byte BootDevice = 0x0A;
        
        /// <summary>
        /// The reply uses the next byte up, 0x11, instead of echoing 0x10.
        /// </summary>
        public const byte GetReadingValues = 0x10;

        public const byte GetReadingValues_Resp = 0x11;
  
        public const byte SetWavelength = 0x20;

        /// <summary>
        /// SetWavelength_Resp, GetWavelength and GetWavelength_Resp all equal 0x21, so a received
        /// 0x21 cannot be told apart by ID alone. A C# switch also cannot list two of them as
        /// separate case labels.
        /// </summary>
        public const byte SetWavelength_Resp = 0x21;

        public const byte GetWavelength = 0x21;

        public const byte GetWavelength_Resp = 0x21;

        public const byte SetAutoWaveMode = 0x22;

        public const byte SetAutoWaveMode_Resp = 0x22;

        public const byte AddWavelength = 0x23;

        public const byte AddWavelength_Resp = 0x23;

        public const byte DelWavelength = 0x24;

        public const byte DelWavelength_Resp = 0x24;

        public const byte GetDeviceWavlengths = 0x26;

        public const byte GetDeviceWavlengths_Resp = 0x26;
        
        public const byte SetPermMode = 0x29;

        public const byte SetPermMode_Resp = 0x29;

        /// <summary>
        /// The push button release response message ID.
        /// </summary>
        public const byte ButtonRelease_Resp = 0x30;

        /// <summary>
        /// The push button press response message ID.
        /// </summary>
        public const byte ButtonPress_Resp = 0x31;

        public const byte SetThreshold = 0x40;

        public const byte GetThreshold = 0x41;

        public const byte GetThreshold_Resp = 0x41;

        public const byte SetDBMode = 0x42;        

        public const byte SetReference = 0x43;
        
        public const byte EnterCalibrationMode = 0x50;

        /// <summary>
        /// The calibration stores run consecutively from 0x51: the nth value is 0x50 plus n, so the
        /// fifth is 0x55 and the eighth is 0x58.
        /// </summary>
        public const byte StoreFirstValue = 0x51;

        public const byte StoreSecondValue = 0x52;

        public const byte StoreThirdValue = 0x53;

        public const byte StoreFourthValue = 0x54;

        public const byte StoreFifthValue = 0x55;

        public const byte StoreSixthValue = 0x56;

        public const byte StoreSeventhValue = 0x57;
        
        public const byte StoreEightValue = 0x58;

        /// <summary>
        /// For ORCA and OLP87
        /// </summary>
        public const byte StoreFirstWavValue = 0x5A;
        public const byte StoreSecondWavValue = 0x5B;
        public const byte StoreThirdWavValue = 0x5C;
        public const byte HPWavCal = 0x5D;
        public const byte EndCalibration = 0x5E;
        public const byte CalSavedToEEProm = 0x5F;
        /// <summary>
        /// These two wavelength stores continue the sequence after CalSavedToEEProm at 0x5F.
        /// </summary>
        public const byte Store1490WaveValue = 0x60;
        public const byte Store1625WaveValue = 0x61;
        private const byte GetAttenuatorResult_Resp = 0x62;

        public const byte GetFirmwareVer = 0x70;

        /// <summary>
        /// This reply does not echo its request byte, unlike the V2 query at 0x8A.
        /// </summary>
        public const byte GetFirmwareVer_Resp = 0x71;        

        public const byte GetFirmwareVerV2 = 0x8A;

        public const byte GetFirmwareVerV2_Resp = 0x8A;
        
        public const byte GetDeviceType = 0x72;

        public const byte GetDeviceType_Resp = 0x72;

        public const byte PowerLevel = 0x73;

        /// <summary>
        /// This is also the device fault alert.
        /// </summary>
        public const byte GetSerialNumber = 0x80;

        public const byte GetSerialNumber_Resp = 0x80;

        public const byte GetUnlockChallenge = 0x81;

        public const byte GetUnlockChallenge_Resp = 0x81;

        public const byte Unlock = 0x82;

        public const byte Unlock_Resp = 0x82;        

        public const byte SetSerialNumber = 0x83;

        public const byte SetSerialNumber_Resp = 0x83;

        public const byte GetStoredValueCount = 0x84;

        public const byte GetStoredValueCount_Resp = 0x84;

        public const byte ClearStoredValues = 0x85;

        public const byte ClearStoredValues_Resp = 0x85;

        public const byte GetStoredValue = 0x86;

        public const byte GetStoredValue_Resp = 0x86;

        /// <summary>
        /// RequestCalValues and ResistorCalValuesPart1 share 0x90, so the request byte is also the
        /// ID of the first reply part; the parts then run from 0x90 to 0x98.
        /// </summary>
        public const byte RequestCalValues = 0x90;
        public const byte ResistorCalValuesPart1 = 0x90;
        public const byte ResistorCalValuesPart2 = 0x91;
        public const byte ResistorCalValuesPart3 = 0x92;
        public const byte ResistorCalValuesPart4 = 0x93;
        public const byte WavelengthCalValuesPart1 = 0x94;
        public const byte WavelengthCalValuesPart2 = 0x95;
        public const byte WavelengthCalValuesPart3 = 0x96;
        public const byte WavelengthCalValuesPart4 = 0x97;
        public const byte WavelengthCalValuesPart5 = 0x98;
        /// <summary>
        /// Shares 0x93 with ResistorCalValuesPart4, so the two cannot be distinguished by value.
        /// </summary>
        public const byte BootIntoV2FwUpdateMode = 0x93;
    }

    /// <summary>
    /// Constants for device type that can be connected to application.
    /// </summary>
    public enum DeviceType
    {
        /// <summary>
        /// Members take implicit values from 0, so Unknown is 0 and is the default for an unset
        /// field, and PowerChek is 13. Inserting a member shifts every later value.
        /// </summary>
        Unknown,
        MP_60,
        VP_60,
        Baracuda,
        Remora,
        MP_80,
        VP_80,
        BaracudaHP,
        RemoraHP,
        HP3_60,
        HP3_80,
        ORCA,
        OLP87,
        PowerChek
    }
}
