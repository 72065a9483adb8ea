/*
 * Lists the one-byte command and event IDs used with PowerChek meters. Several bytes also appear
 * in DeviceMessageIDs with other meanings, such as 0x11 and 0x80. A byte alone therefore does not
 * identify a message unless it is known which table applies.
 */
namespace EVTARA.FIT.USBPowerMeter
{
    internal static class PowerChekMessageIDs
    {
        //cmd
        public const byte GetReadingValues = 0x11;
        public const byte GetSelectedTip = 0x28;
        public const byte SetSelectedTip = 0x27;
        /// <summary>
        /// The replies to add, delete and list tip commands echo their request byte, so each reply
        /// shares one value with its command.
        /// </summary>
        public const byte AddTip = 0x29;
        public const byte AddTip_Resp = 0x29;
        public const byte DeleteTip = 0x30;
        public const byte DeleteTip_Resp = 0x30;
        public const byte GetDeviceTips = 0x31;
        public const byte GetDeviceTips_Resp = 0x31;
        public const byte SetWaveRef = 0x45;
        public const byte GetWaveRef = 0x46;
        public const byte SetLowLimit = 0x47;
        public const byte GetLowLimit = 0x48;
        public const byte GetManufacturingDate = 0x74;
        public const byte GetProductInfo = 0x76;
        public const byte GetPCBASerialNumber = 0x78;
        public const byte GetPCBASerialNumber_Resp = 0x78;
        public const byte GetBTModuleInfo = 0x79;
        public const byte GetBTModuleInfo_Resp = 0x79;
        public const byte GetBluetoothStatus = 0x80;
        public const byte GetBluetoothStatus_Resp = 0x80;
        public const byte BluetoothName = 0x87; //set or GET
        public const byte PowerChekScreenCal = 0xB2;
        public const byte BluetoothEnableModule = 0xAB;
        public const byte Echo = 0xAC;
        public const byte Reset = 0xAD;
        public const byte SetPowerUnits = 0x41;
        public const byte GetReadingsFrozenState = 0xC0;
        public const byte SetReadingsFrozenState = 0xC1;

        //evt
        public const byte FreezeReadingEvent = 0xC2;
        public const byte StoredValueEvent = 0xC3;
        public const byte BluetoothHeartbeat = 0xB3;
    }
}
