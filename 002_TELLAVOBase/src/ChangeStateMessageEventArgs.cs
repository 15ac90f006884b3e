using System;

namespace TELLAVO.Base
{
	/// <summary>
	/// 状態変更イベントの引数
	/// </summary>
	public class ChangeStateMessageEventArgs : EventArgs
	{
		/// <summary>
		/// イベントの引数のコンストラクタ
		/// </summary>
		/// <param name="message">状態を示すメッセージ</param>
		public ChangeStateMessageEventArgs(string message)
		{
			// Stored unchanged; ServerBase builds it from resource format strings and the server
			// type.
			Message = message;
		}

		/// <summary>
		/// 状態を示すメッセージ
		/// </summary>
		public string Message { get; private set; }
	}
}
