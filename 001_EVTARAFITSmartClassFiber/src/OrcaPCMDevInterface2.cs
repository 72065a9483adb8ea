namespace EVTARA.FIT.SmartClassFiber
{
	/// <summary>
	/// This is an interface to the ORCA with the connector imaging accessory (PCM)
	/// </summary>
	public class OrcaPCMDevInterface2 : OrcaDevInterface2, EVTARA.FIT.FiberChek.Microscopes.IMicroscopeDevInterface2
    {
		#region Constructors
        /// <summary>
		/// Initializes a new instance of the <see cref="OrcaPCMDevInterface2"/> class.
		/// </summary>
		/// <param name="byteStream">The byte stream.</param>
        public OrcaPCMDevInterface2(Communication.IMessageStream<byte[]> byteStream)
            : base(byteStream)
		{

		}
		#endregion
    }
}
