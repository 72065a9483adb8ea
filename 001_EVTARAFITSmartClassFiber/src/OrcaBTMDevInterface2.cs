/*
 * Extends the base device interface, built on a byte message stream, with a device type that is
 * fixed at construction; that type alone decides whether auto focus is reported.
 */
namespace EVTARA.FIT.SmartClassFiber
{
    using EVTARA.FIT.Communication;
    using EVTARA.FIT.Communication.ObjectProxies;
    using EVTARA.FIT.DotNetCommons;
    using EVTARA.FIT.FiberChek.Microscopes;
    using EVTARA.FIT.Logging;
    using System;

    public class OrcaBTMDevInterface2 : OrcaDevInterface2, IMicroscopeDevInterface2, EVTARA.FIT.Devices.IDiscoverable
    {
        /// <summary>
        /// Set once in the constructor and never changed.
        /// </summary>
        private OrcaDeviceType _deviceType;

        public OrcaBTMDevInterface2(IMessageStream<byte[]> byteStream, OrcaDeviceType deviceType) : base(byteStream)
        {
            this._deviceType = deviceType;
        }

        public OrcaDeviceType DeviceType
        {
            get
            {
                return this._deviceType;
            }
        }

        public bool SupportsAutoFocus
        {
            get
            {
                // Only FVAi_2400 reports auto focus; every other OrcaDeviceType value returns
                // false.
                return (this._deviceType == OrcaDeviceType.FVAi_2400);
            }
        }
    }
}
