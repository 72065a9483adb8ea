using EVTARA.FIT.Communication.ObjectProxies;

namespace EVTARA.FIT.FiberChek.Microscopes
{
    /// <summary>
    /// A microscope interface of the second generation: it also carries the named messages of
    /// <see cref="IObjectInterface"/>.
    /// </summary>
    public interface IMicroscopeDevInterface2 : IObjectInterface, IMicroscopeDevInterface
    {
    }
}
