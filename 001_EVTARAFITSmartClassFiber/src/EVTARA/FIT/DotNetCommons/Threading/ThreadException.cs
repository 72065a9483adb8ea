using System;

namespace EVTARA.FIT.DotNetCommons.Threading
{
    /// <summary>
    /// Carries an exception thrown on a worker thread to the thread it is rethrown on; the
    /// original is the InnerException.
    /// </summary>
    public class ThreadException : Exception
    {
        public ThreadException(Exception innerException)
            : base("Exception in worker thread: " + innerException.Message, innerException)
        {
        }
    }
}
