using System.Diagnostics;
using System.Threading;
using EVTARA.FIT.Communication;
using EVTARA.FIT.SmartClassFiber;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Rules of the transport framework that the SCF command layer rests on.
    /// </summary>
    public class ScfTransportFrameworkTests
    {
        /// <summary>
        /// A device that takes every command and answers none.
        /// </summary>
        class SilentDevice : SCFBinaryMsgStreamController
        {
        }

        [Fact]
        public void AbortHandleEndsAPendingWaitAtOnceAsTimedOut()
        {
            var abort = new ManualResetEvent(false);
            var sync = new SCFStringMsgSynchronizer(new SCFStringMsgStream(new SilentDevice()), abort);
            ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(200); abort.Set(); });

            var watch = Stopwatch.StartNew();
            var response = sync.SendAndReceive("MOD", 10000);

            Assert.True(response.TimedOut);
            Assert.Null(response.Response);
            Assert.True(watch.ElapsedMilliseconds < 5000);
        }

        [Fact]
        public void AnArrayGivenBackTwiceIsHandedOutOnce()
        {
            var array = new byte[4099];
            ByteArrayPool.Release(array);
            ByteArrayPool.Release(array);

            var first = ByteArrayPool.Next(4099);
            var second = ByteArrayPool.Next(4099);

            Assert.Same(array, first);
            Assert.NotSame(first, second);
            Assert.Equal(4099, second.Length);
        }
    }
}
