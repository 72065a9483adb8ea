namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// An enumerator representing the current state of the meter.
    /// 
    /// <list type="">
    /// <item>Unknown - This is the default state for construction.</item>
    /// <item>Valid - The user interface representation of this meter is valid.</item>
    /// <item>High - The meter has indicated that it is too high. For example, for now, we can request a +16dB reading and set the meter in that mode.</item>
    /// <item>Low - The meter has indicated that it is too low.</item>
    /// </list>
    /// </summary>
    public enum ReadingValueType
    {
        /// <summary>
        /// Unknown is the default value for a newly built reading.
        /// </summary>
        Unknown,
        Valid,
        High,
        Low,
        /// <summary>
        /// Invalid is not covered by the list above.
        /// </summary>
        Invalid
    }
}
