namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// The product families the libraries tell apart.
    /// </summary>
    public enum DeviceFamily
    {
        Unknown,
        Minnow,
        PowerChek,
        Dolphin,
        Orca,
        Tantor,
        Sidewinder,
        Sturgeon,
        Raven,
        Pacu,
        HD,
        FVA,
        SCP,
        FiberCheck,
        FiberVisualAnalyzer,
        Jaguar,
        pStyle3,
        pStyle4,
        SmartClass
    }
}
