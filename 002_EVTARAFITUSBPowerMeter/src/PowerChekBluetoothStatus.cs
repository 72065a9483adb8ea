/*
 * Bluetooth states with explicit int codes 0, 1 and 2.
 */
namespace EVTARA.FIT.USBPowerMeter
{
    public enum PowerChekBluetoothStatus:int
    {
        OFF = 0x00,
        ON = 0x01,
        CONNECTED = 0x02,
    }
}
