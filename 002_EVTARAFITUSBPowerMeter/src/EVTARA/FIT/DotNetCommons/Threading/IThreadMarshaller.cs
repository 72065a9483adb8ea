using System;

namespace EVTARA.FIT.DotNetCommons.Threading
{
    /// <summary>
    /// Runs delegates on one thread, the "UI thread" of the library.
    /// </summary>
    public interface IThreadMarshaller
    {
        /// <summary>
        /// Queues the delegate to the marshaller's thread and returns at once.
        /// </summary>
        void InvokeAsync(Delegate method, params object[] args);

        /// <summary>
        /// Queues the delegate, which takes no arguments, to the marshaller's thread.
        /// </summary>
        void DispatcherBeginInvoke(Delegate method);
    }
}
