using System.Net;
using System.Net.Sockets;

namespace TELLAVO.Base
{
	/// <summary>
	/// 状態変更イベントのハンドラ
	/// </summary>
	/// <param name="source">イベント発生元のサーバー</param>
	/// <param name="e">イベント引数</param>
	public delegate void ChangeStateMessageHandler(object source, ChangeStateMessageEventArgs e);

	/// <summary>
	/// サーバーの設定のインタフェース
	/// </summary>
	public interface IServerSettings
	{
		/// <summary>
		/// サーバー生成時のローカルIPアドレス
		/// </summary>
		IPAddress LocalAddress { get; }

		/// <summary>
		/// サーバー生成時のポート
		/// </summary>
		int Port { get; }

		/// <summary>
		/// LocalAddressとPortをもとに作られるTcpListerner
		/// </summary>
		TcpListener Listener { get; }
	}
}
