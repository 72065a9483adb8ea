using System;

namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// Answers a meter's unlock challenge. The answer is derived from the meter's serial number
    /// and the unlock key. The key is not part of this library, so the answer built here is empty
    /// and a meter refuses it: the meter stays locked.
    /// </summary>
    internal static class ChallengeResponse
    {
        private static byte[] _SerialNo = new byte[7];

        /// <summary>
        /// Seeds the response with the meter's serial number (at least 7 bytes).
        /// </summary>
        public static void SetSerialNo(byte[] serialNo)
        {
            _SerialNo = (byte[])serialNo.Clone();
        }

        /// <summary>
        /// The response to the challenge; empty, since no key is held.
        /// </summary>
        public static byte[] BuildResponse(byte[] challenge)
        {
            return new byte[0];
        }
    }
}
