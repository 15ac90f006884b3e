/*
 * Maps each command string from the conversation loop to a static reply routine through a table
 * built once. Each routine sends its SMTP reply on the socket and returns whether the session
 * should continue. MAIL, RCPT, the data chunks and the final data chunk write into the MailMesage
 * passed in, and those four throw ArgumentNullException when it is null. Only QUIT, and any
 * command missing from the table, return false.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Collections;

namespace TELLAVO.Smtp
{
    /// <summary>
    /// クライアントから受け取った命令をハンドルするクラスを表す
    /// </summary>
    public class SmtpHandleCommands
    {
        private delegate bool HandleCommandDelegate(string clientMessage,
            Socket serverSocketForClient, MailMesage mailMessage);

        private static Hashtable commandTable;

        /// <summary>
        /// SmtpHandleCommandsクラスの静的コンストラクタ
        /// </summary>
        static SmtpHandleCommands()
        {

            // Hashtable.Add throws on a repeated key, so every command constant registered below
            // must be distinct. String keys compare case-sensitively, which is why the parser
            // upper-cases command words.
            CommandTable = new Hashtable();

            // 命令とその命令をハンドルするメソッドを登録する
            CommandTable.Add(SmtpCommands.HELO, new HandleCommandDelegate(CommandHELLO));
            CommandTable.Add(SmtpCommands.EHLO, new HandleCommandDelegate(CommandEHLO));
            CommandTable.Add(SmtpCommands.Mail, new HandleCommandDelegate(CommandMAIL));
            CommandTable.Add(SmtpCommands.Rcpt, new HandleCommandDelegate(CommandRCPT));
            CommandTable.Add(SmtpCommands.Data, new HandleCommandDelegate(CommandDATA));
            CommandTable.Add(SmtpCommands.DataFollow, new HandleCommandDelegate(CommandDATAFLLOW));
            CommandTable.Add(SmtpCommands.RequestAccepted, new HandleCommandDelegate(CommandREQUESTACCEPTED));
            CommandTable.Add(SmtpCommands.Noop, new HandleCommandDelegate(CommandNOOP));
            CommandTable.Add(SmtpCommands.Vrfy, new HandleCommandDelegate(CommandVRFY));
            CommandTable.Add(SmtpCommands.Rset, new HandleCommandDelegate(CommandRSET));
            CommandTable.Add(SmtpCommands.Quit, new HandleCommandDelegate(CommandQUIT));
        }

        /// <summary>
        /// SmtpHandleCommandsクラスのデフォルトコンストラクタ
        /// </summary>
        public SmtpHandleCommands()
        {
        }

        private static Hashtable CommandTable
        {
            get { return commandTable; }
            set { commandTable = value; }
        }

        /// <summary>
        /// clientMessageを適切な命令処理メソッドにルーティングする
        /// </summary>
        /// <param name="command">clientMessageからパースされたコマンド</param>
        /// <param name="clientMessage">クライアントからのメッセージ</param>
        /// <param name="serverSocketForClient">通信相手と接続しているソケット</param>
        /// <param name="mailMessage">部分的に構築された電子メール</param>
        /// <returns>・通常の会話を継続する場合　： true
        /// ・会話を終了する場合　： false</returns>
        public static bool HandleCommand(string command, string clientMessage,
            Socket serverSocketForClient, MailMesage mailMessage)
        {
            // 受け取った命令をハッシュテーブルから検索
            if (CommandTable.Contains(command))
            {
                return ((HandleCommandDelegate)CommandTable[command])
                    (clientMessage, serverSocketForClient, mailMessage);
            }
            // 未対応の命令には221を応答して会話を終了する
            return CommandQUIT(clientMessage, serverSocketForClient, mailMessage);
        }

        private static bool CommandHELLO(string clientMessage, Socket serverSocketForClient,
            MailMesage mailMessage)
        {
            // クライアントへ応答する
            SendMessageToClient(serverSocketForClient, SmtpMessages.OK250);

            return true;
        }

        private static bool CommandEHLO(string clientMessage, Socket serverSocketForClient,
            MailMesage mailMessage)
        {
            // クライアントへ応答する
            SendMessageToClient(serverSocketForClient, SmtpMessages.OK250);

            return true;
        }

        /// <summary>
        /// The stored sender is the whole trimmed line, command word included: "MAIL
        /// FROM:&lt;a@b&gt;" plus CRLF is kept as "MAIL FROM:&lt;a@b&gt;".
        /// </summary>
        private static bool CommandMAIL(string clientMessage, Socket serverSocketForClient,
            MailMesage mailMessage)
        {
            if (mailMessage == null)
            {
                // 送信者側が命令を正しい順序で実行していない
                throw new ArgumentNullException("mailMessage");
            }

            // 送信元メールアドレスを設定する
            mailMessage.SetFromAddress(clientMessage.Trim());

            // クライアントへ応答する
            SendMessageToClient(serverSocketForClient, SmtpMessages.OK250);

            return true;
        }

        /// <summary>
        /// Each RCPT adds its whole trimmed line as one recipient, so n RCPT lines give n entries,
        /// duplicates included.
        /// </summary>
        private static bool CommandRCPT(string clientMessage, Socket serverSocketForClient,
            MailMesage mailMessage)
        {
            if (mailMessage == null)
            {
                // 送信者側が命令を正しい順序で実行していない
                throw new ArgumentNullException("mailMessage");
            }

            // 送信先メールアドレスを追加する
            mailMessage.AddToAddress(clientMessage.Trim());

            // クライアントへ応答する
            SendMessageToClient(serverSocketForClient, SmtpMessages.OK250);

            return true;
        }

        /// <summary>
        /// Only replies 354 and does not touch the mail; the switch to data mode happens in
        /// SmtpCommandData when LastCommand becomes DATA.
        /// </summary>
        private static bool CommandDATA(string clientMessage, Socket serverSocketForClient,
            MailMesage mailMessage)
        {
            // クライアントから送信されるデータに対応する準備を告げる
            SendMessageToClient(serverSocketForClient, SmtpMessages.StartMailInput354);

            return true;
        }

        /// <summary>
        /// Appends the raw chunk, CRLFs included, and sends no reply, since the client keeps
        /// sending body text until the terminator.
        /// </summary>
        private static bool CommandDATAFLLOW(string clientMessage, Socket serverSocketForClient,
            MailMesage mailMessage)
        {
            if (mailMessage == null)
            {
                // 送信者側が命令を正しい順序で実行していない
                throw new ArgumentNullException("mailMessage");
            }

            // 送信内容を追加する
            mailMessage.AddData(clientMessage);

            return true;
        }

        /// <summary>
        /// The final chunk is appended with its terminating "." line still in it, so Data keeps the
        /// terminator. The 250 reply tells the client the mail was accepted.
        /// </summary>
        private static bool CommandREQUESTACCEPTED(string clientMessage, Socket serverSocketForClient,
            MailMesage mailMessage)
        {
            if (mailMessage == null)
            {
                // 送信者側が命令を正しい順序で実行していない
                throw new ArgumentNullException("mailMessage");
            }

            // 送信内容を追加する
            mailMessage.AddData(clientMessage);

            // クライアントへ応答する
            SendMessageToClient(serverSocketForClient, SmtpMessages.OK250);

            return true;
        }

        private static bool CommandNOOP(string clientMessage, Socket serverSocketForClient,
            MailMesage mailMessage)
        {
            // クライアントへ応答する
            SendMessageToClient(serverSocketForClient, SmtpMessages.OK250);

            return true;
        }

        /// <summary>
        /// Always replies 550, whatever address is asked about, and keeps the session open.
        /// </summary>
        private static bool CommandVRFY(string clientMessage, Socket serverSocketForClient,
            MailMesage mailMessage)
        {
            // クライアントへ応答する
            SendMessageToClient(serverSocketForClient, SmtpMessages.AddressUnknown550);

            return true;
        }

        /// <summary>
        /// Only sends the 250 reply; storing the finished mail and starting a new one on RSET
        /// happen in SmtpConversationUnit.Converse.
        /// </summary>
        private static bool CommandRSET(string clientMessage, Socket serverSocketForClient,
            MailMesage mailMessage)
        {
            // クライアントへ応答する
            SendMessageToClient(serverSocketForClient, SmtpMessages.OK250);

            return true;
        }

        /// <summary>
        /// Also reached for every command missing from the table, and its false result is what ends
        /// the receive loop in Converse.
        /// </summary>
        private static bool CommandQUIT(string clientMessage, Socket serverSocketForClient,
            MailMesage mailMessage)
        {
            // クライアントへ応答する
            SendMessageToClient(serverSocketForClient, SmtpMessages.ClosingConnection221);
            return false; // 会話を終了する
        }

        /// <summary>
        /// クライアント側にメッセージを送信する
        /// </summary>
        /// <param name="sokectToUse">対称となる相手と接続しているソケット</param>
        /// <param name="message">相手に送信するメッセージ</param>
        private static void SendMessageToClient(Socket sokectToUse, string message)
        {
            // Replies are ASCII text that already ends in CRLF, so each character becomes one
            // byte.
            byte[] byteToClient = Encoding.ASCII.GetBytes(message.ToCharArray());
            sokectToUse.Send(byteToClient, byteToClient.Length, SocketFlags.None);
        }
    }
}
