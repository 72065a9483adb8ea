namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// The results of a ORCA firmware upgrade operation.
    /// </summary>
    public enum V2OpmFwUpdateResult
    {
        /// <summary>
        /// Success comes last, so a default value of this type means that booting into SCPI mode
        /// failed.
        /// </summary>
        BootIntoSCPIModeFailed,
        BootIntoFwUpdModeFailed,
        EraseFlashFailed,
        WriteFlashFailed,
        VerifyFlashFailed,
        GeneralError,
        Success
    }
}
