namespace TELLAVO.Smtp
{
    /// <summary>
    /// SMTPの命令を定義する
    /// </summary>
    public static class SmtpCommands
    {
        /// <summary>
        /// データの開始を認識する
        /// </summary>
        public const string Data = "DATA";

        /// <summary>
        /// HELLO メッセージ
        /// </summary>
        public const string HELO = "HELO";

        /// <summary>
        /// EHLO メッセージ
        /// </summary>
        public const string EHLO = "EHLO";

        /// <summary>
        /// MAIL メッセージ
        /// </summary>
        public const string Mail = "MAIL";

        /// <summary>
        /// NOOP メッセージ
        /// </summary>
        public const string Noop = "NOOP";

        /// <summary>
        /// QUIT メッセージ
        /// </summary>
        public const string Quit = "QUIT";

        /// <summary>
        /// RCPT メッセージ
        /// </summary>
        public const string Rcpt = "RCPT";

        /// <summary>
        /// RSET メッセージ
        /// </summary>
        public const string Rset = "RSET";

        /// <summary>
        /// VRFY メッセージ
        /// </summary>
        public const string Vrfy = "VRFY";

        /// <summary>
        /// CrLf メッセージ
        /// </summary>
        public const string CrLf = "\r\n";

        /// <summary>
        /// DataEnd メッセージ
        /// </summary>
        public const string DataEnd = ".\r\n";

        /// <summary>
        /// DataFollow メッセージ
        /// </summary>
        public const string DataFollow = "_DATAFOLLOW";

        /// <summary>
        /// データ入力が終わった後に受理するかどうかクライアントに問い合わす時のコマンド
        /// </summary>
        public const string RequestAccepted = "_REQEST_ACCEPTED";
    }
}
