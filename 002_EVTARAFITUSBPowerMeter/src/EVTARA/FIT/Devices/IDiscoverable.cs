namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// Marks a device host that a discovery can hand out.
    /// </summary>
    public interface IDiscoverable
    {
    }
}
