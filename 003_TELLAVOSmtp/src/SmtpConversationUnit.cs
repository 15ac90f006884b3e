/*
 * Runs the server side of one SMTP session over an accepted socket. Converse sends the 220
 * greeting, then loops: it receives a chunk, classifies it with SmtpCommandData and passes it to
 * SmtpHandleCommands.HandleCommand together with the mail currently being built. A MAIL, or an
 * RSET after an accepted mail, moves the current mail into a local list and starts a new one. The
 * loop stops when a handler returns false or the socket is no longer connected. Every collected
 * mail is then handed to ReceiveCompleted subscribers one by one, so no mail is reported before
 * the session ends.
 */
using System;
using Microsoft.VisualBasic;
using TELLAVO.Base;
using TELLAVO.Smtp;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;

namespace TELLAVO.Smtp
{
    /// <summary>
    /// 受信したデータを操作する際に処理の同期化を行うクラスを表す
    /// </summary>
    public class SmtpConversationUnit : ConversationUnitBase
    {
        /// <summary>
        /// 受信完了イベントを処理するメソッドを表す
        /// </summary>
        public delegate void ReceiveCompletedHandler(object sender, ReceiveCompletedEventArgs e);

        // 受信完了を通知するイベント
        private ReceiveCompletedHandler receiveCompleted;

        /// <summary>
        /// クライアントとの会話を開始する
        /// </summary>
        public override void Converse()
        {
            // OK220メッセージをクライアント側に送信する
            SendMessageToClient(ServerSokectForClient, SmtpMessages.OK220);

            // Tracks the latest and previous command across loop passes, and its state decides how
            // the next chunk is classified, so one instance must live for the whole session.
            SmtpCommandData smtpCommandData = new SmtpCommandData();
            List<MailMesage> mailMessagesList = new List<MailMesage>();//クライアントから受け取ったメッセージの一時保存場所
            // Stays null until the first MAIL, so handlers reached before that are given a null
            // mail.
            MailMesage tempMailMessage = null;//MailMessageの一時テンポラリ

            while (true)
            {
                bool statusOfHandleCommand = false;

                // Checked before each blocking Receive; a socket that is no longer connected ends
                // the loop without a QUIT reply, but the mails collected so far are still
                // reported.
                if (!ServerSokectForClient.Connected)
                {
                    break;
                }

                // クライアント側から受信
                byte[] buff = new byte[2048];
                // Receive blocks until data arrives and returns 0 once the peer has closed the
                // connection. One call may hold a partial line, several lines or a whole body
                // chunk, up to 2048 bytes.
                int recNum = ServerSokectForClient.Receive(buff, buff.Length, SocketFlags.None);
                // ASCII decoding replaces bytes above 127 with '?', so such bytes are not kept as
                // sent.
                string smtpMessageFromClient = Encoding.ASCII.GetString(buff, 0, recNum);

                // エンドポイント相手の受信データが見つからない場合はQuitコマンドを設定
                if (recNum > 0)
                {
                    smtpCommandData.ParseCommandFromMessage(smtpMessageFromClient);
                }
                else
                {
                    // Treated as QUIT, so the handler replies 221 and returns false, which ends
                    // the loop.
                    smtpCommandData.SetQuitCommand();
                }

                //テンポラリMailMessageを退避して、新規にMessageを作る処理
                //(受理したメールの後のRSET、またはDATAを受け取り済みのメールの後のMAIL)
                if ((smtpCommandData.LastCommand == SmtpCommands.RequestAccepted &&
                    smtpCommandData.NewCommand == SmtpCommands.Rset) ||
                    (smtpCommandData.NewCommand == SmtpCommands.Mail && tempMailMessage != null && tempMailMessage.Data.Length > 0))
                {
                    // テンポラリMailMessageのインスタンスをListに追加して、新しいこのクラスを作る
                    if (tempMailMessage != null)
                    {
                        // Example: after a mail ends with CRLF.CRLF, LastCommand is
                        // _REQEST_ACCEPTED. An RSET then stores that mail and starts an empty one.
                        // A later MAIL finds the empty mail and reuses it instead of storing it.
                        mailMessagesList.Add(tempMailMessage);
                        tempMailMessage = new MailMesage();
                    }
                }
                else
                {
                    //Mailコマンドでテンポラリが生成されていなければ作る処理
                    if (smtpCommandData.NewCommand == SmtpCommands.Mail && tempMailMessage == null)
                    {
                        // テンポラリにメールクラスのインスタンス
                        tempMailMessage = new MailMesage();
                    }
                }

                // NewCommand is dispatched even when the sequence check left LastCommand
                // unchanged, and the handler receives the whole received text, not just the
                // command word.
                statusOfHandleCommand = SmtpHandleCommands.HandleCommand(
                    smtpCommandData.NewCommand, smtpMessageFromClient, ServerSokectForClient, tempMailMessage);

                // 会話を終了する場合（QUITが送られてきた場合）
                if (statusOfHandleCommand == false) break;
            }

            //最後のメールを追加する
            if (tempMailMessage != null)
            {
                // A mail created by MAIL or RSET but never filled is still added here, so
                // subscribers may receive a mail with empty Data.
                mailMessagesList.Add(tempMailMessage);
            }

            // ReceiveCompletedイベントを発生させる
            OnReceiveCompleted(mailMessagesList.ToArray());
        }

        /// <summary>
        /// 受信が完了すると発生する
        /// </summary>
        public event ReceiveCompletedHandler ReceiveCompleted
        {
            // Synchronized locks this instance for add and remove, so concurrent subscriptions to
            // one unit do not overwrite each other's combined delegate.
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                receiveCompleted = (ReceiveCompletedHandler)global::System.Delegate.Combine(receiveCompleted, value);
            }
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                receiveCompleted = (ReceiveCompletedHandler)global::System.Delegate.Remove(receiveCompleted, value);
            }
        }

        /// <summary>
        /// ReceiveCompletedを発生させる
        /// </summary>
        /// <param name="mailMessages">ReceiveCompletedに渡すデータ</param>
        protected virtual void OnReceiveCompleted(MailMesage[] mailMessages)
        {
            if (receiveCompleted != null)
            {
                foreach (MailMesage mailMessage in mailMessages)
                {
                    // The lock object is static, so handlers for mails from every
                    // SmtpConversationUnit run one at a time, even when several sessions end
                    // together.
                    lock (receiveCompletedLockObject)
                    {
                        receiveCompleted(this, new ReceiveCompletedEventArgs(mailMessage));
                    }
                }
            }
        }

        /// <summary>
        /// クライアント側にメッセージを送信する
        /// </summary>
        /// <param name="sokectToUse">対称となる相手と接続しているソケット</param>
        /// <param name="message">送信するメッセージ</param>
        protected virtual void SendMessageToClient(Socket sokectToUse, string message)
        {
            byte[] byteData = Encoding.ASCII.GetBytes(message.ToCharArray());
            sokectToUse.Send(byteData, byteData.Length, SocketFlags.None);
        }

        private static object receiveCompletedLockObject = new object();

        /// <summary>
        /// 受け取ったコマンドと前回のコマンドを保持する
        /// </summary>
        protected class SmtpCommandData
        {
            /// <summary>
            /// SmtpCommandDataクラスのデフォルトコンストラクタ
            /// </summary>
            public SmtpCommandData()
            {
                // A null LastCommand marks that no accepted opening command has been seen yet;
                // ChangeValidSMTPCommandSequence uses this to apply the opening-command rule.
                NewCommand = null;
                LastCommand = null;
            }

            private string newCommand;

            /// <summary>
            /// 受け取ったコマンドの取得、設定を行う
            /// </summary>
            public string NewCommand
            {
                get
                {
                    return this.newCommand;
                }
                protected set
                {
                    this.newCommand = value;
                }
            }

            private string lastCommand;

            /// <summary>
            /// 一つ前に受け取ったコマンドの取得、設定を行う
            /// </summary>
            public string LastCommand
            {
                get
                {
                    return this.lastCommand;
                }
                protected set
                {
                    this.lastCommand = value;
                }
            }

            /// <summary>
            /// クライアントからのメッセージよりSMTPコマンドをパースする
            /// </summary>
            /// <param name="messageFromClient">クライアントからのメッセージ</param>
            public void ParseCommandFromMessage(string messageFromClient)
            {
                // The data-end check comes first and ignores the current state, so any chunk
                // containing CRLF.CRLF becomes _REQEST_ACCEPTED. LastCommand is set to DataEnd
                // only so that the sequence step below promotes it. Example: "body" followed by
                // CRLF, ".", CRLF matches, because InStrRev returns the 1-based start of the
                // match, 5 here, and 0 when the match is absent.
                if (IsDataEnd(messageFromClient))
                {
                    LastCommand = SmtpCommands.DataEnd;
                    NewCommand = SmtpCommands.RequestAccepted; //メール取得完了
                }
                else if (string.IsNullOrEmpty(messageFromClient.Trim()))
                {
                    // Whitespace-only input, such as a bare CRLF, also ends the session.
                    NewCommand = SmtpCommands.Quit; //何も送られてこなかったら終了
                }
                else if (LastCommand == SmtpCommands.Data || LastCommand == SmtpCommands.DataFollow)
                {
                    // ここで"HELO"が来ることもある
                    NewCommand = SmtpCommands.DataFollow;
                }
                else
                {
                    // Outside data mode, the command is the first four characters, trimmed and
                    // upper-cased. For example, "mail FROM:<a@b>" gives "MAIL", and "HI" plus CRLF
                    // gives "HI", which HandleCommand does not know and answers with 221.
                    NewCommand = messageFromClient.Substring(0, Math.Min(4, messageFromClient.Length)).Trim().ToUpperInvariant();
                }

                // 来なかったコマンドに対応する
                ChangeValidSMTPCommandSequence();
            }

            // 来なかったコマンドに対応する
            private void ChangeValidSMTPCommandSequence()
            {
                // 初回のコマンド送信
                if (LastCommand == null)
                {
                    // 受け付けないコマンドを排除する
                    if (!(NewCommand == SmtpCommands.HELO || NewCommand == SmtpCommands.EHLO
                        || NewCommand == SmtpCommands.Noop || NewCommand == SmtpCommands.Vrfy))
                    {
                        // A session must open with HELO, EHLO, NOOP or VRFY; anything else is
                        // turned into QUIT, and LastCommand stays null.
                        NewCommand = SmtpCommands.Quit;
                    }
                    else
                    {
                        LastCommand = NewCommand;
                    }
                }
                else
                {
                    // A command in an allowed order becomes LastCommand; otherwise LastCommand
                    // keeps its old value. Commands with no case here, such as QUIT, RSET, or NOOP
                    // and VRFY after the opening, never change it.
                    switch (NewCommand)
                    {
                        // Sequence : HELO, EHLO, NOOP, VRFY or _REQEST_ACCEPTED
                        case SmtpCommands.Mail:
                            // MAIL is also accepted after _REQEST_ACCEPTED, which lets a second
                            // mail follow in the same session without a new HELO.
                            if (LastCommand == SmtpCommands.HELO || LastCommand == SmtpCommands.EHLO ||
                                LastCommand == SmtpCommands.Noop || LastCommand == SmtpCommands.Vrfy ||
                                LastCommand == SmtpCommands.RequestAccepted)
                                LastCommand = NewCommand;
                            break;

                        // Sequence : MAIL, NOOP or VRFY
                        case SmtpCommands.Rcpt:
                            if (LastCommand == SmtpCommands.Mail
                                || LastCommand == SmtpCommands.Noop || LastCommand == SmtpCommands.Vrfy)
                                LastCommand = NewCommand;
                            break;

                        // Sequence : RCPT, NOOP or VRFY
                        case SmtpCommands.Data:
                            if (LastCommand == SmtpCommands.Rcpt
                                || LastCommand == SmtpCommands.Noop || LastCommand == SmtpCommands.Vrfy)
                                LastCommand = NewCommand;
                            break;

                        // Sequence : _DATAFOLLOW after DATA || _DATAFOLLOW
                        case SmtpCommands.DataFollow:
                            // Once LastCommand is DATA, every following chunk is body text, even
                            // one starting with a command word, until a chunk ends the data.
                            if (LastCommand == SmtpCommands.Data || LastCommand == SmtpCommands.DataFollow)
                                LastCommand = NewCommand;
                            break;

                        // Sequence : End of DATA
                        case SmtpCommands.RequestAccepted:
                            // "LastCommand"が".\r\n"(DataEnd)の場合は"_REQEST_ACCEPTED"に書き換える
                            if (LastCommand == SmtpCommands.DataEnd)
                                LastCommand = NewCommand;
                            break;
                    }
                }
            }

            /// <summary>
            /// メールの内容がデータ入力の終了かどうかの確認をする
            /// </summary>
            /// <param name="messageFromClient">送信データの内容</param>
            /// <returns>データ入力の終了ならば,true
            ///          データ入力中ならば,false</returns>
            private bool IsDataEnd(string messageFromClient)
            {
                // 前のパケットがCrLfで終わり、"."の行だけが届いた場合も終了とする
                return (Strings.InStrRev(messageFromClient, SmtpCommands.CrLf + SmtpCommands.DataEnd, -1,
                    Microsoft.VisualBasic.CompareMethod.Binary) > 0) || messageFromClient == SmtpCommands.DataEnd;
            }

            /// <summary>
            /// 通信を終了するためのQuitコマンドを設定する
            /// </summary>
            public void SetQuitCommand()
            {
                NewCommand = SmtpCommands.Quit;
            }

        }
    }
}
