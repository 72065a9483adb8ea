using EVTARA.FIT.Communication;
using EVTARA.FIT.DotNetCommons.Collections;
using EVTARA.FIT.FiberChek.Microscopes;
using EVTARA.FIT.Logging;
using EVTARA.FIT.SmartClassFiber;

namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// Encapsulates a connection with a Dolphin Fiber Inspector.
    /// </summary>
    public class DolphinDevInterface2 : SCFDeviceInterfaceBase2, IMicroscopeDevInterface2
    {
		#region constructor
        /// <summary>
		/// Initializes a new instance of the <see cref="DolphinDevInterface2"/> class.
		/// </summary>
		/// <param name="byteStream">The byte stream.</param>
        public DolphinDevInterface2(IMessageStream<byte[]> byteStream) : base(byteStream)
		{
		}
		#endregion
    }
}
