using System;

namespace EVTARA.FIT.SmartClassFiber
{
	/// <summary>
	/// Represents a command/response pair used in a task flow.
	/// </summary>
	[Serializable]
	public class SCFCmdResponse
	{
		/// <summary>
		/// Gets or sets the cmd.
		/// </summary>
		/// <value>The cmd.</value>
		public string Cmd { get; set; }
		/// <summary>
		/// Gets or sets the arg.
		/// </summary>
		/// <value>The arg.</value>
		public string Arg { get; set; }
		/// <summary>
		/// Gets or sets the response.
		/// </summary>
		/// <value>The response.</value>
		public string Response { get; set; }

		/// <summary>
		/// Gets or sets the time out.
		/// </summary>
		/// <value>The time out in milliseconds.</value>
		public int TimeOut { get; set; }

		/// <summary>
		/// Gets or sets a flag indicating whether the task flow timed out.
		/// </summary>
		public bool TimedOut { get; set; }

		/// <summary>
		/// Gets or sets the command error flag.
		/// </summary>
		public bool CmdError { get; set; }
	}
}
