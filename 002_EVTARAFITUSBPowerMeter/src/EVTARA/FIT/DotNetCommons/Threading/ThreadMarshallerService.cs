/*
 * Hands out one process-wide IThreadMarshaller, created on first request under a static lock. On
 * its first InvokeAsync or DispatcherBeginInvoke call, that marshaller starts a background STA
 * thread that creates a hidden WinForms control and runs a message loop. Both calls then post the
 * delegate to that thread through the control's BeginInvoke and return without waiting.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace EVTARA.FIT.DotNetCommons.Threading
{
    /// <summary>
    /// Gives the marshaller that the library uses to reach the UI thread. With no application UI
    /// it owns one background STA thread that runs a WinForms message loop, started on first use.
    /// </summary>
    public static class ThreadMarshallerService
    {
        static readonly object _Lock = new object();
        static IThreadMarshaller _Marshaller;

        public static IThreadMarshaller GetThreadMarshaller()
        {
            lock (_Lock)
            {
                if (_Marshaller == null)
                    _Marshaller = new MessageLoopMarshaller();
                return _Marshaller;
            }
        }

        class MessageLoopMarshaller : IThreadMarshaller
        {
            Control _control;

            Control LoopControl
            {
                get
                {
                    // Locking the marshaller means concurrent first callers start only one loop
                    // thread and all get the same control.
                    lock (this)
                    {
                        if (_control == null)
                        {
                            var ready = new ManualResetEvent(false);
                            var thread = new Thread(() =>
                            {
                                _control = new Control();
                                _control.CreateControl();
                                // Set only after CreateControl has made the handle, because
                                // BeginInvoke on the control needs one; the starting caller blocks
                                // on this event until then.
                                ready.Set();
                                // Runs a message loop with no form; it is a background thread, so
                                // it does not keep the process alive.
                                Application.Run();
                            });
                            thread.Name = "ThreadMarshaller";
                            thread.IsBackground = true;
                            thread.SetApartmentState(ApartmentState.STA);
                            thread.Start();
                            ready.WaitOne();
                        }
                        return _control;
                    }
                }
            }

            public void InvokeAsync(Delegate method, params object[] args)
            {
                LoopControl.BeginInvoke(method, args);
            }

            public void DispatcherBeginInvoke(Delegate method)
            {
                LoopControl.BeginInvoke(method);
            }
        }
    }
}
