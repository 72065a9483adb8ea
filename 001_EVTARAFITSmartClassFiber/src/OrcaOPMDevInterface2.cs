using System;
using EVTARA.FIT.USBPowerMeter;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Devices;

namespace EVTARA.FIT.SmartClassFiber
{
	/// <summary>
	/// This is an interface to the ORCA with an integrated power meter (OPM).
	/// </summary>
	public class OrcaOPMDevInterface2 : OrcaDevInterface2, IOPMDeviceInterface
    {
		#region Constructors

        /// <summary>
        /// Initialize an interface to the ORCA with power meter.
        /// </summary>
        public OrcaOPMDevInterface2(IMessageStream<byte[]> byteStream)
            : base(byteStream)
		{
            // This interface turns off raw video frame processing in the message processor for the
            // OPM variant.
            ProcessVideoFrames = false;
		}
		#endregion

        #region IOPMDeviceInterface Members

        /// <summary>
        /// Gets a value indicating whether this instance is an ORCA.
        /// </summary>
        /// <value><c>true</c> if this instance is orca; otherwise, <c>false</c>.</value>
        public bool IsORCA
        {
            get { return true; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is an OLP87.
        /// </summary>
        /// <value><c>true</c> if this instance is OLP87; otherwise, <c>false</c>.</value>
        public bool IsOLP87
		{
			get { return false; }
		}

        /// <summary>
        /// Whether to perform unlock operation. Present only for backwards compatibility.
        /// </summary>
        public bool PerformUnlock
        {
            // Fixed at false, so no unlock step is ever requested for this device.
            get { return false; }
        }

        #endregion

        #region IReconnectable Members
        /// <summary>
        /// Has no effect here; the existing stream stays in use.
        /// </summary>
        public void Reconnect(IDeviceIOStream ioStream)
        {
        }

        public event EventHandler Reconnected;

        #endregion
    }
}
