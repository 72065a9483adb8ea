using System;
using System.Collections.Concurrent;
using System.Threading;

namespace EVTARA.FIT.DotNetCommons.Threading
{
    /// <summary>
    /// Hands queued items, in order, to a procedure that runs on the queue's own background
    /// thread.
    /// </summary>
    public class ThreadProcQueue<T>
    {
        private readonly Action<T> _proc;
        private readonly BlockingCollection<T> _queue = new BlockingCollection<T>();
        private Thread _thread;

        public ThreadProcQueue(Action<T> proc)
        {
            _proc = proc;
        }

        public bool Started
        {
            get { return _thread != null; }
        }

        public void Start()
        {
            if (_thread != null) return;
            _thread = new Thread(() =>
            {
                foreach (var item in _queue.GetConsumingEnumerable())
                    _proc(item);
            });
            _thread.Name = "ThreadProcQueue<" + typeof(T).Name + ">";
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void Enqueue(T item)
        {
            if (!_queue.IsAddingCompleted)
                _queue.Add(item);
        }

        /// <summary>
        /// Ends the thread once the items already queued are done.
        /// </summary>
        public void Stop()
        {
            _queue.CompleteAdding();
        }
    }
}
