namespace TELLAVO.Smtp
{
    /// <summary>
    /// SMTPメッセージを定義する
    /// </summary>
    public static class SmtpMessages
    {
        /// <summary>
        /// OKメッセージ(220)
        /// </summary>
        public const string OK220 = "220 OK SMTP Server is Ready\r\n";

        /// <summary>
        /// OKメッセージ(250)
        /// </summary>
        public const string OK250 = "250 OK\r\n";

        /// <summary>
        /// 開始メッセージ(354)
        /// </summary>
        public const string StartMailInput354 = "354 Start mail input; end with <CRLF>.<CRLF>\r\n";

        /// <summary>
        /// 失敗(550)
        /// </summary>
        public const string AddressUnknown550 = "550 Address Unknown\r\n";

        /// <summary>
        /// 閉会のメッセージ(221)
        /// </summary>
        public const string ClosingConnection221 = "221 Closing Connection\r\n";
    }
}
