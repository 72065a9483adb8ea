using System.Threading;

namespace EVTARA.FIT.DotNetCommons.Threading
{
    /// <summary>
    /// A wait handle that holds no operating system handle. Once set it stays set.
    /// </summary>
    public class PseudoWaitHandle
    {
        private readonly object _lock = new object();
        private bool _isSet;

        public void Set()
        {
            lock (_lock)
            {
                _isSet = true;
                Monitor.PulseAll(_lock);
            }
        }

        public bool WaitOne()
        {
            return WaitOne(Timeout.Infinite);
        }

        public bool WaitOne(int millisecondsTimeout)
        {
            lock (_lock)
            {
                if (!_isSet)
                    Monitor.Wait(_lock, millisecondsTimeout);
                return _isSet;
            }
        }
    }
}
