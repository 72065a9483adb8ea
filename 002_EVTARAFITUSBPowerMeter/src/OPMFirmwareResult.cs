namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// The results of a firmware upgrade operation.
    /// </summary>
    public enum OPMFirmwareResult
    {
        /// <summary>
        /// Success is the default value; the other members each name the step that failed.
        /// </summary>
        Success,
        FirmwareLoadFailed,
        UnableToInitializeDFU,
        EraseFlashError,
        FlashDeviceError,
        CreateHexFile,
        Canceled,
        NoUpgrade,
        CannotUpgradeOverBluetooth
    }
}
