namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// The product families the libraries tell apart.
    /// </summary>
    /// <remarks>
    /// Some families go by a second name in the device hosts; such a name is the same value as
    /// the family it names, so a host's test of either name holds for the family's devices:
    /// HD is the Orca family (HD4i and OLP-82 handsets), FVA and FiberVisualAnalyzer the
    /// Sturgeon family (FVAi/FVDi), FiberCheck the Tantor family (FiberChek). Enum.ToString of
    /// such a value gives one of its names; Enum.Parse takes any of them.
    /// </remarks>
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
        SCP,
        Jaguar,
        pStyle3,
        pStyle4,
        SmartClass,
        HD = Orca,
        FVA = Sturgeon,
        FiberVisualAnalyzer = Sturgeon,
        FiberCheck = Tantor
    }
}
