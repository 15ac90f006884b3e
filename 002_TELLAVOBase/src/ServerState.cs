/*
 * Keeps the listening address and port and builds one TcpListener from them on first access to
 * Listener, checking again inside the lock so that concurrent first callers get the same instance.
 */
using System.Net;
using System.Net.Sockets;

namespace TELLAVO.Base
{
	public class ServerState : IServerSettings
	{
		private volatile TcpListener _listener;

		#region Public methoed

		public ServerState(IPAddress waitAddress, int waitPort)
		{
			LocalAddress = waitAddress;
			Port = waitPort;
		}
		#endregion

		#region IServerSettings Member
		public IPAddress LocalAddress { get; private set; }
		public int Port { get; private set; }
		public TcpListener Listener
		{
			get 	
			{
				if (_listener == null)
				{
					// The lock object is static, so every ServerState waits on it, but each
					// instance still creates and keeps its own listener.
					lock (lockObjedt)
					{
						if (_listener == null)
						{
							_listener = new TcpListener(LocalAddress, Port);
						}
					}
				}
				return _listener; 
			}
		}
		private static object lockObjedt = new object();
		#endregion
	}


}
