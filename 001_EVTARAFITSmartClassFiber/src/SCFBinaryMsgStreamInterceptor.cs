using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.Adapters;

namespace EVTARA.FIT.SmartClassFiber
{
	/// <summary>
	/// Relays parsed messages in both directions; override the On...Msg hooks and return false to
	/// drop a message.
	/// </summary>
	public class SCFBinaryMsgStreamInterceptor
	{
		private IMessageStream<byte[]> _serverStream;
		private IMessageStream<byte[]> _clientStream;
		private SCFByteStreamParser _scfByteStreamClient;
		private SCFByteStreamServer _scfByteStreamServer;
		
		public SCFBinaryMsgStreamInterceptor(IMessageStream<byte[]> serverStream, IMessageStream<byte[]> clientStream)
		{
			_serverStream = serverStream;
			_clientStream = clientStream;

			// The parser speaks the client role toward serverStream, and the server role faces
			// clientStream.
			_scfByteStreamClient = new SCFByteStreamParser(_serverStream);
			_scfByteStreamServer = new SCFByteStreamServer(_clientStream);

			_scfByteStreamClient.MessageReceived += scfByteStreamClient_MessageReceived;
			_scfByteStreamServer.MessageReceived += scfByteStreamServer_MessageReceived;
		}

		void scfByteStreamClient_MessageReceived(object sender, SCFBinaryMessage msg)
		{
			// Intercepted msg goes from scfByteStreamClient (server origin) to scfByteStreamServer (client destination)
			if (OnServerToClientMsg(msg))
			{
				_scfByteStreamServer.Send(msg);
			}
		}

		void scfByteStreamServer_MessageReceived(object sender, SCFBinaryMessage msg)
		{
			// Intercepted msg goes from scfByteStreamServer (client origin) to scfByteStreamClient (server destination)
			if (OnClientToServerMsg(msg))
			{
				// The server hands on each text line without its '\r'; the device reads lines, so
				// the line is sent as the application sent it, "\r" + text + "\r".
				var line = new byte[msg.Payload.Length + 2];
				line[0] = (byte)'\r';
				System.Array.Copy(msg.Payload, 0, line, 1, msg.Payload.Length);
				line[line.Length - 1] = (byte)'\r';
				_scfByteStreamClient.Send(new SCFBinaryMessage(msg.Header, line));
			}
		}

		protected virtual bool OnServerToClientMsg(SCFBinaryMessage msg) { return true; }
		protected virtual bool OnClientToServerMsg(SCFBinaryMessage msg) { return true; }
	}
}
