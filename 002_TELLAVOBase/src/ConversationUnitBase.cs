/*
 * Keeps the accepted client socket, which the server sets internally before calling the derived
 * Converse.
 */
using System.Net.Sockets;

namespace TELLAVO.Base
{
	public abstract class ConversationUnitBase
	{
		internal void SetSocket(Socket socket)
		{
			ServerSokectForClient = socket;
		}

		protected Socket ServerSokectForClient { get; private set; }

		public abstract void Converse();
	}
}
