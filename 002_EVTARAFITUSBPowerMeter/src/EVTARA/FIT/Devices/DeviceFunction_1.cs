using System.Threading;

namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// A device operation without an argument: it sends its message with no data, and the
    /// device answers with a message of the same name whose data is the result.
    /// </summary>
    public class DeviceFunction<TResult> : DeviceMember
    {
        #region - Constructors -

        public DeviceFunction(string name, ISendInterfaceMessage msgSender)
            : base(name, msgSender, null)
        {
        }

        /// <param name="abortHandle">When set, every wait of this function ends at once as failed.</param>
        public DeviceFunction(string name, ISendInterfaceMessage msgSender, WaitHandle abortHandle)
            : base(name, msgSender, abortHandle)
        {
        }

        #endregion

        #region - Public Interface -

        /// <summary>
        /// Sends the message and does not wait; the answer is dropped.
        /// </summary>
        public void Execute()
        {
            Send(MessageType, null);
        }

        /// <summary>
        /// Sends the message and waits for the result. Returns false, with a default result, on
        /// timeout, an error answer or an answer of another type. With
        /// <see cref="WaitTimeOut.Never"/> it does not wait and returns whether the message was sent.
        /// </summary>
        public bool ExecuteAndWait(WaitTimeOut timeOut, out TResult result)
        {
            return ExecuteAndWait(timeOut, null, out result);
        }

        /// <summary>
        /// <see cref="ExecuteAndWait(WaitTimeOut, out TResult)"/> with a wait in milliseconds.
        /// </summary>
        public bool ExecuteAndWait(int milliseconds, out TResult result)
        {
            return ExecuteAndWait((WaitTimeOut)milliseconds, out result);
        }

        /// <summary>
        /// Ends a waiting call with the message's data: a good answer of type TResult succeeds,
        /// anything else fails.
        /// </summary>
        public override void OnInputMessage(InterfaceMessage msg)
        {
            TResult result;
            bool ok = !msg.HasError && TryGetData(msg.Data, out result);
            CompleteWait(ok, ok ? msg.Data : null);
        }

        #endregion

        /// <summary>
        /// Sends the message with <paramref name="arg"/> as its data and waits for the result.
        /// </summary>
        protected bool ExecuteAndWait(WaitTimeOut timeOut, object arg, out TResult result)
        {
            object reply;
            bool success = SendAndWait(MessageType, arg, timeOut, out reply);
            result = success && reply != null ? (TResult)reply : default(TResult);
            return success;
        }
    }
}
