using EVTARA.FIT.Communication;
using EVTARA.FIT.DotNetCommons.Collections;
using EVTARA.FIT.SmartClassFiber;

namespace EVTARA.FIT.SmartClassFiber
{
	/// <summary>
	/// Interface to communicate with an Orca without a Powermeter.
	/// </summary>
	public class OrcaDevInterface2 : SCFDeviceInterfaceBase2
    {
		#region Constructors

        /// <summary>
        /// Initialize the ORCA device interface.
        /// </summary>
        /// <param name="byteStream">The byte stream.</param>
        public OrcaDevInterface2(IMessageStream<byte[]> byteStream) :
            base(byteStream)
		{
		}
		#endregion
    }
}
