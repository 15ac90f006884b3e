/*
 * Wraps one received MailMesage for a ReceiveCompleted handler; OnReceiveCompleted builds one of
 * these per mail, and the private setter means the mail can only be set through the constructor.
 */
namespace TELLAVO.Smtp
{
    /// <summary>
    /// メール受取完了イベントのイベント引数を保持する
    /// </summary>
    public class ReceiveCompletedEventArgs : global::System.EventArgs
    {
        private MailMesage data;

        /// <summary>
        /// ReceiveCompletedEventArgsクラスの初期化
        /// </summary>
        /// <param name="mailMessage">受信したメール</param>
        public ReceiveCompletedEventArgs(MailMesage mailMessage)
        {
            this.Data = mailMessage;
        }

        /// <summary>
        /// 受信したメールを取得する
        /// </summary>
        public MailMesage Data
        {
            get
            {
                return this.data;
            }
            private set
            {
                this.data = value;
            }
        }
    }
}
