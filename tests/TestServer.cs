/*
 * TestServer reserves a free loopback port, builds an SmtpServer on it, records every state
 * message and received mail from its events, and can start it and wait until it announces it is
 * listening. TestClient is a raw TCP client that writes ASCII command text and reads reply lines.
 * Expected state messages are built from the same resource templates the server uses, with "SMTP"
 * as the first format argument, and are matched by prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Resources;
using System.Text;
using System.Threading;
using TELLAVO.Base;
using TELLAVO.Smtp;
using Xunit;

namespace TELLAVO.Tests
{
    /// <summary>
    /// 空きポートで動くSmtpServerと、それが通知した状態メッセージと受信メール
    /// </summary>
    class TestServer : IDisposable
    {
        /// <summary>
        /// Opens the resource set in ServerBase's assembly by name, so the tests format the same
        /// message templates the server emits.
        /// </summary>
        private static readonly ResourceManager resources =
            new ResourceManager("TELLAVO.Base.Properties.Resources", typeof(ServerBase).Assembly);

        public readonly SmtpServer Server;
        public readonly int Port;
        public readonly List<string> Messages = new List<string>();
        public readonly List<MailMesage> Mails = new List<MailMesage>();

        public TestServer(bool start = true)
        {
            // Binding port 0 lets the OS pick a free port; the probe is stopped at once so
            // SmtpServer can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new SmtpServer(IPAddress.Loopback, Port);
            // The handlers lock the lists and Count reads under the same lock, so events raised
            // off the test thread and test-thread reads do not interleave.
            Server.ChangeStateMessage += (s, e) => { lock (Messages) Messages.Add(e.Message); };
            Server.ReceiveCompleted += (s, e) => { lock (Mails) Mails.Add(e.Data); };
            if (!start) return;
            Server.Start();
            // Waits up to 5 s for the listening announcement so tests don't connect too early; a
            // false result fails the constructor.
            Assert.True(SpinWait.SpinUntil(() => Has("WaitingForClientConnection"), 5000));
        }

        /// <summary>
        /// 状態メッセージの文(サーバー種別"SMTP"のあとにargsを埋め込む)
        /// </summary>
        public static string Message(string name, params object[] args)
        {
            // Example: Message("ClientConnectionFrom", ep) formats the template with {0} = "SMTP"
            // and {1} = ep.
            return string.Format(resources.GetString(name), new object[] { "SMTP" }.Concat(args).ToArray());
        }

        /// <summary>
        /// その文で始まる状態メッセージの数
        /// </summary>
        public int Count(string name, params object[] args)
        {
            // The prefix match accepts messages whose text continues past the formatted
            // expectation.
            lock (Messages) return Messages.Count(m => m.StartsWith(Message(name, args)));
        }

        public bool Has(string name, params object[] args)
        {
            return Count(name, args) > 0;
        }

        public void Dispose()
        {
            Server.Abort();
        }
    }

    /// <summary>
    /// 一行ずつ応答を読むSMTPクライアント
    /// </summary>
    class TestClient : IDisposable
    {
        private readonly TcpClient _tcp;
        private readonly StreamReader _reader;

        public TestClient(int port)
        {
            // A read blocks at most 60000 ms before throwing, so a server that never answers fails
            // the test instead of hanging it.
            _tcp = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 60000 };
            _reader = new StreamReader(_tcp.GetStream(), Encoding.ASCII);
        }

        public EndPoint LocalEndPoint { get { return _tcp.Client.LocalEndPoint; } }

        /// <summary>
        /// パケットを間をおいて一つずつ送り、応答を一行読む
        /// </summary>
        public string Send(params string[] packets)
        {
            for (int i = 0; i < packets.Length; i++)
            {
                // The 300 ms gap between writes makes each packet likely to reach the server as a
                // separate read, which exercises joining split lines.
                if (i > 0) Thread.Sleep(300);
                byte[] bytes = Encoding.ASCII.GetBytes(packets[i]);
                _tcp.GetStream().Write(bytes, 0, bytes.Length);
            }
            return ReadLine();
        }

        /// <summary>
        /// 応答を一行読む(接続が閉じられていればnull)
        /// </summary>
        public string ReadLine()
        {
            return _reader.ReadLine();
        }

        public void Dispose()
        {
            _tcp.Close();
        }
    }
}
