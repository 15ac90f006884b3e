using System;
using System.Net.Sockets;
using System.Threading;

namespace TELLAVO.Base
{
	/// <summary>
	/// サーバー本体のベース
	/// </summary>
	public abstract class ServerBase
	{
		private Thread _waitThread = null;
		private delegate void ThreadMethodDelegate(Socket serverSokectForClient);
		private volatile bool _isListen = false;
		/// <summary>
		/// Set once the accept loop has exited and stopped the listener; Abort blocks on it.
		/// </summary>
		private volatile AutoResetEvent _signalToWaitThredEnd = new AutoResetEvent(false);
		#region ChangeStateMessage

		/// <summary>
		/// 状態変更時に発生するイベント
		/// </summary>
		public event ChangeStateMessageHandler ChangeStateMessage;

		/// <summary>
		/// 状態変更イベントの発生
		/// </summary>
		/// <param name="message">状態を示すメッセージ</param>
		protected virtual void OnChangeStateMessage(string message)
		{
			if (ChangeStateMessage != null)
			{
				ChangeStateMessage(this, new ChangeStateMessageEventArgs(message));
			}
		}

		#endregion
		
		#region Public private method

		/// <summary>
		/// サーバー名
		/// </summary>
		public abstract string ServerType { get; }
        
		/// <summary>
		/// サーバーの設定
		/// </summary>
		protected abstract IServerSettings State { get; }

		/// <summary>
		/// クライアントとの会話処理を生成する
		/// </summary>
		protected abstract ConversationUnitBase CreateConversationUnit();

		/// <summary>
		/// サーバーの起動
		/// </summary>
		/// <remarks>
		/// クライアントからの接続を待ち受けを開始する
		/// </remarks>
		public void Start()
		{
			OnChangeStateMessage(String.Format(Properties.Resources.TryingStartServer, ServerType));
			// Set before the thread starts, so that an Abort called right after Start is not undone.
			_isListen = true;
			_waitThread = new Thread(new ThreadStart(WaitThread));
			_waitThread.Start();
		}

		/// <summary>
		/// サーバーのの終了
		/// </summary>
		/// <remarks>
		/// クライアントからの接続を待ち受けを終了する
		/// </remarks>
		public void Abort()
		{
			_isListen = false;
			this.OnChangeStateMessage(String.Format(Properties.Resources.WaitingForThreadStop, ServerType));
			// Returns only after WaitThread has left its loop and stopped the listener.
			_signalToWaitThredEnd.WaitOne();
			this.OnChangeStateMessage(String.Format(Properties.Resources.StopServer, ServerType));
		}

		/// <summary>
		/// クライアント受付処理のスレッド
		/// </summary>
		private void WaitThread()
		{
			try
			{
				State.Listener.Start();
				OnChangeStateMessage(String.Format(Properties.Resources.WaitingForClientConnection, ServerType));
				while (_isListen)
				{
					// Polling Pending instead of blocking in AcceptSocket lets the loop notice
					// _isListen turning false within about 100 ms.
					if (State.Listener.Pending()) 
					{
						Socket serverSokectForClient = State.Listener.AcceptSocket();
						// 30000 ms: a blocking receive on this socket fails with a SocketException
						// after 30 seconds without data.
						serverSokectForClient.ReceiveTimeout = SocketReceiveTimeout;
						if (this.IsAcceptClientThreadStart(serverSokectForClient))
						{
							ThreadMethodDelegate theDelegate = new ThreadMethodDelegate(this.ClientThread);
							// ClientThread runs on a thread-pool thread; EndClientThread runs when
							// it finishes and releases the slot taken above.
							theDelegate.BeginInvoke(serverSokectForClient, EndClientThread, null);
						}
						else
						{
							OnChangeStateMessage(String.Format(Properties.Resources.ConnectionAlreadyUse, ServerType));
							serverSokectForClient.Close();
						}
					}
					else Thread.Sleep(100);
				}
			}
			finally 
			{
				// Runs even if Start or AcceptSocket throws, so the port is released and Abort returns.
				State.Listener.Stop();
				_signalToWaitThredEnd.Set();
			}
		}

		/// <summary>
		/// 処理を派生クラスのConversationUnitBaseで実装する。
		/// </summary>
		/// <param name="serverSokectForClient"></param>
		private void ClientThread(Socket serverSokectForClient)
		{
			ConversationUnitBase conversationUnit = this.CreateConversationUnit();
			conversationUnit.SetSocket(serverSokectForClient);
			OnChangeStateMessage(String.Format(Properties.Resources.ClientConnectionFrom, ServerType, serverSokectForClient.RemoteEndPoint));
			try
			{
				conversationUnit.Converse();
				OnChangeStateMessage(String.Format(Properties.Resources.ExitedClientConnection, ServerType, serverSokectForClient.RemoteEndPoint));
			}
			catch (Exception ex)
			{
				OnChangeStateMessage(String.Format(Properties.Resources.ClientConnectionException, ServerType, serverSokectForClient.RemoteEndPoint, ex.ToString()));
			}
			finally 
			{
				// Runs after both normal and failed conversations, so every socket handed to a
				// worker is closed here, even when Shutdown fails on a connection the client reset.
				try
				{
					serverSokectForClient.Shutdown(SocketShutdown.Both);
				}
				finally
				{
					serverSokectForClient.Close();
				}
			}
		}

		/// <summary>
		/// 最大クライアントスレッド動かせる数
		/// </summary>
		protected virtual int MaxClientThread { get { return 25; } }
		private static object countLockObject = new object();
        private volatile int _clientCount;

		/// <summary>
        /// クライアントスレッドを生成する可能かどうか
		/// </summary>
		protected virtual bool IsAcceptClientThreadStart(Socket serverSokectForClient)
		{
			// With the default of 25, a 26th concurrent client is refused and the count stays at
			// 25.
			if (MaxClientThread > _clientCount)
			{
				lock (countLockObject) 
				{
					_clientCount++;
				}
				return true;
			}
			else 
			{
				return false;
			}
		}

		/// <summary>
		/// クライアントスレッド終了処理
		/// </summary>
		protected virtual void EndClientThread(IAsyncResult ar)
		{
			lock (countLockObject)
			{
				// Runs once for each ClientThread, even one that throws, so each increment is
				// matched.
				_clientCount--;
			}
		}

		/// <summary>
		/// タイムアウトの時間(ミリ秒)
		/// </summary>
		protected int SocketReceiveTimeout { get { return 30000; } }

		#endregion
	}
}
