using System.Threading;

namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// A device operation with an argument: it sends its message with the argument as data, and
    /// the device answers with a message of the same name whose data is the result.
    /// </summary>
    public class DeviceFunction<TResult, TArg> : DeviceFunction<TResult>
    {
        #region - Constructors -

        public DeviceFunction(string name, ISendInterfaceMessage msgSender)
            : base(name, msgSender)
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
        /// Sends the message with the argument and does not wait; the answer is dropped.
        /// </summary>
        public void Execute(TArg arg)
        {
            Send(MessageType, arg);
        }

        /// <summary>
        /// Sends the message with the argument and waits for the result. Returns false, with a
        /// default result, on timeout, an error answer or an answer of another type. With
        /// <see cref="WaitTimeOut.Never"/> it does not wait and returns whether the message was sent.
        /// </summary>
        public bool ExecuteAndWait(WaitTimeOut timeOut, out TResult result, TArg arg)
        {
            return ExecuteAndWait(timeOut, arg, out result);
        }

        /// <summary>
        /// <see cref="ExecuteAndWait(WaitTimeOut, out TResult, TArg)"/> with a wait in milliseconds.
        /// </summary>
        public bool ExecuteAndWait(int milliseconds, out TResult result, TArg arg)
        {
            return ExecuteAndWait((WaitTimeOut)milliseconds, out result, arg);
        }

        #endregion
    }
}
