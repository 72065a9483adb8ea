namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// The states while upgrading an ORCA.
    /// </summary>
    public enum V2OpmFwUpdateState
    {
        /// <summary>
        /// Members are listed in the order the update goes through its stages.
        /// </summary>
        BootingIntoSCPIMode,
        BootingIntoFwUpdMode,
        ErasingFlash,
        WritingFlash
    }
}
