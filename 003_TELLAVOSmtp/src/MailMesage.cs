/*
 * Holds one mail received over an SMTP session: the sender line, the recipient lines and the body
 * text gathered from the client. Only code in the same assembly can fill it, through the internal
 * setters, while callers read it through the public getters. Recipients and body chunks are kept
 * in the order they arrived.
 */
using System.Collections.Generic;
using System.Text;

namespace TELLAVO.Smtp
{
    /// <summary>
    /// 受信メールの情報を格納したクラスを表す
    /// </summary>
    [global::System.Serializable]
    public class MailMesage
    {
        /// <summary>
        /// Recipient lines in the order RCPT arrived; duplicates are kept.
        /// </summary>
        private List<string> _toList;

        /// <summary>
        /// Body chunks are appended unchanged, with no separator inserted between them.
        /// </summary>
        private StringBuilder _data;

        private string fromAddress;

        /// <summary>
        /// MailMessageクラスのインスタンスを初期化する
        /// </summary>
        internal MailMesage()
        {
            _toList = new List<string>();
            _data = new StringBuilder();
        }

        /// <summary>
        /// 送信元メールアドレスを設定する
        /// </summary>
        /// <param name="address">メールアドレス</param>
        internal void SetFromAddress(string address)
        {
            FromAddress = address;
        }

        /// <summary>
        /// 送信元メールアドレスを取得する
        /// </summary>
        public string FromAddress
        {
            get
            {
                return this.fromAddress;
            }
            private set
            {
                this.fromAddress = value;
            }
        }


        /// <summary>
        /// 送信先メールアドレスを追加する
        /// </summary>
        /// <param name="address">メールアドレス</param>
        internal void AddToAddress(string address)
        {
            _toList.Add(address);
        }

        /// <summary>
        /// 送信先メールアドレスを取得する（複数)
        /// </summary>
        public string[] ToAddresses
        {
            // List.ToArray returns a new array on each call, so changing the returned array does
            // not change the stored recipients.
            get { return _toList.ToArray(); }
        }


        /// <summary>
        /// 送信内容を追加する
        /// </summary>
        /// <param name="data">送信内容</param>
        internal void AddData(string data)
        {
            _data.Append(data);
        }

        /// <summary>
        /// 送信内容を取得する
        /// </summary>
        public string Data
        {
            get { return _data.ToString(); }
        }
    }
}
