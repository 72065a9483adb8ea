using EVTARA.FIT.Devices;

namespace EVTARA.FIT.FiberChek.Microscopes
{
    /// <summary>
    /// A device interface to an inspection microscope: the interface a microscope host
    /// (DolphinDeviceHost, BTMDeviceHost) is built on.
    /// </summary>
    public interface IMicroscopeDevInterface : IDeviceInterface
    {
    }
}
