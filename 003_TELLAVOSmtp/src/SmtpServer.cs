/*
 * Sets up an SMTP listener on a given address and port and gives the base server a new
 * SmtpConversationUnit each time it asks for one. Handlers attached to ReceiveCompleted are kept
 * here and copied onto each unit as it is created, so subscribers receive the mails from every
 * session through this one event.
 */
using System;
using System.Net;
using System.Net.Sockets;
using TELLAVO.Base;

namespace TELLAVO.Smtp
{
    /// <summary>
    /// メール受信を行うためのクラスを表す
    /// </summary>
    public class SmtpServer : ServerBase
    {
        private readonly ServerState _serverState;

        private SmtpConversationUnit.ReceiveCompletedHandler receiveCompleted;

        /// <summary>
        /// SmtpServerクラスのコンストラクタ
        /// </summary>
        /// <param name="waitAddress">待ち受けするIPアドレス</param>
        /// <param name="waitPort">待ち受けするポート</param>
        public SmtpServer(IPAddress waitAddress, int waitPort)
        {
            _serverState = new ServerState(waitAddress, waitPort);
        }

        protected override IServerSettings State
        {
            get
            {
                return _serverState;
            }
        }

        public override string ServerType
        {
            get
            {
                return "SMTP";
            }
        }

        /// <summary>
        /// Adds no checks of its own and returns whatever the base class decides.
        /// </summary>
        protected override bool IsAcceptClientThreadStart(Socket serverSokectForClient)
        {
            return base.IsAcceptClientThreadStart(serverSokectForClient);
        }

        protected override ConversationUnitBase CreateConversationUnit()
        {
            var conversationUnit = new SmtpConversationUnit();
            if (receiveCompleted != null)
            {
                // Delegates are immutable, so each unit gets the handler list as it stood when the
                // unit was created; handlers added or removed later affect only later units.
                conversationUnit.ReceiveCompleted += receiveCompleted;
            }
            return conversationUnit;
        }

        /// <summary>
        /// 受信が完了すると発生する
        /// </summary>
        public event SmtpConversationUnit.ReceiveCompletedHandler ReceiveCompleted
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                receiveCompleted = (SmtpConversationUnit.ReceiveCompletedHandler)global::System.Delegate.Combine(receiveCompleted, value);
            }
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                receiveCompleted = (SmtpConversationUnit.ReceiveCompletedHandler)global::System.Delegate.Remove(receiveCompleted, value);
            }
        }
    }
}
