namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// How long a device member waits for its reply. Any other value is a number of milliseconds,
    /// e.g. (WaitTimeOut)500.
    /// </summary>
    public enum WaitTimeOut
    {
        /// <summary>
        /// The member's default wait.
        /// </summary>
        Default = -2,

        /// <summary>
        /// Wait until the reply comes.
        /// </summary>
        Forever = -1,

        /// <summary>
        /// Send and do not wait.
        /// </summary>
        Never = 0
    }
}
