using System;
using System.Collections.Generic;

namespace EVTARA.FIT.SmartClassFiber
{
	/// <summary>
	/// Holds information about the expected results associate with a task flow command
	/// that can accept multiple response messages. This is typically the case with
	/// binary requests/responses that can be configured to send 'progress' information.
	/// </summary>
	[Serializable]
	public class SCFMultiPartResponse
	{
		/// <summary>
		/// Gets or sets the send CMD.
		/// </summary>
		/// <value>The send CMD.</value>
		public string SendCmd { get; set; }
		/// <summary>
		/// Gets or sets the receive CMD.
		/// </summary>
		/// <value>The receive CMD.</value>
		public string ReceiveCmd { get; set; }
		/// <summary>
		/// Gets or sets the completion echo (USED FOR Text Messages).
		/// </summary>
		/// <value>The completion echo  (used for Text Messages).</value>
		public string CompletionEcho { get; set; }

        /// <summary>
        /// When the command is a text message, there can only be one text
        /// response associated with it. That is what the Responses collection
        /// holds including the response for the main command.
        /// </summary>
        public IList<SCFStringMessage> Responses { get; set; }

		/// <summary>
		/// The amount of time in milliseconds to wait for a complete response to this 
		/// command.
		/// </summary>
		public int TimeOut
		{
			// No initializer, so TimeOut starts at 0 milliseconds and Responses at null until a
			// caller assigns them.
			get;
			set;
		}

		/// <summary>
		/// Gets or sets a flag indicating whether the task flow timed out.
		/// </summary>
		public bool TimedOut
		{
			// Starts false; this class only stores the flag.
			get;
			set;
		}
	}
}
