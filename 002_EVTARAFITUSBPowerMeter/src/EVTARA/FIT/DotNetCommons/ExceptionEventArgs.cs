using System;

namespace EVTARA.FIT.DotNetCommons
{
    /// <summary>
    /// Carries an exception caught on a worker thread. A handler sets Handled once it has taken
    /// care of it.
    /// </summary>
    public class ExceptionEventArgs : EventArgs
    {
        public ExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }

        public bool Handled { get; set; }
    }
}
