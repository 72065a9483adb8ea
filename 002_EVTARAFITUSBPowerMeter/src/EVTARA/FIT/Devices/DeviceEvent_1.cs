using System;
using System.Collections.Generic;
using System.Threading;

namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// A message the device sends on its own, carrying a value of type T.
    /// </summary>
    public class DeviceEvent<T> : DeviceMember
    {
        private readonly List<EventWaitHandle> _waitHandles = new List<EventWaitHandle>();

        public DeviceEvent(string name)
            : base(name, null, null)
        {
        }

        /// <summary>
        /// Raised, on the thread that delivered the message, for each message of the event's name
        /// that is not an error answer and whose data is a T (null when T can hold null).
        /// </summary>
        public event Action<T> MessageReceived;

        /// <summary>
        /// Makes every such message, after MessageReceived has run, set <paramref name="handle"/>.
        /// </summary>
        public void RegisterWaitHandle(EventWaitHandle handle)
        {
            lock (_waitHandles)
            {
                _waitHandles.Add(handle);
            }
        }

        public void UnregisterWaitHandle(EventWaitHandle handle)
        {
            lock (_waitHandles)
            {
                _waitHandles.Remove(handle);
            }
        }

        public override void OnInputMessage(InterfaceMessage msg)
        {
            T value;
            if (msg.HasError || !TryGetData(msg.Data, out value))
                return;

            Action<T> handler = MessageReceived;
            if (handler != null)
                handler(value);

            EventWaitHandle[] handles;
            lock (_waitHandles)
            {
                handles = _waitHandles.ToArray();
            }
            foreach (EventWaitHandle handle in handles)
                handle.Set();
        }
    }
}
