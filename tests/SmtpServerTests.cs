/*
 * Drives SmtpServer end to end over loopback TCP and checks the three-digit reply codes, the mails
 * raised through ReceiveCompleted and the state messages raised through ChangeStateMessage. Each
 * test starts a TestServer on a free port and talks to it through TestClient one command at a
 * time. A null from ReadLine means the server closed the connection. The tests cover aborting
 * right after start, replies to other commands, splitting mails by RSET or a new MAIL, lowercase
 * verbs, cutting a silent client, and refusing connections past 25.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TELLAVO.Tests
{
    public class SmtpServerTests
    {
        [Fact]
        public async Task AbortRightAfterStartEnds()
        {
            var server = new TestServer(false);
            // Start and Abort run on a pool thread, so a hang shows up as the 5 s delay finishing
            // first instead of blocking the whole test run.
            Task stop = Task.Run(() => { server.Server.Start(); server.Server.Abort(); });
            // WhenAny returns the task that ended first, which is the stop task only if Start then
            // Abort returned within 5000 ms.
            Assert.Same(stop, await Task.WhenAny(stop, Task.Delay(5000)));
        }

        [Fact]
        public void OtherCommandsAreAnsweredAndAWrongFirstCommandEndsTheConversation()
        {
            using (var server = new TestServer())
            {
                using (var client = new TestClient(server.Port))
                {
                    Assert.StartsWith("220", client.ReadLine());
                    // NOOP and RSET get 250 and VRFY gets 550 without closing the connection;
                    // after QUIT's 221 the server closes, so the next ReadLine returns null.
                    Assert.StartsWith("250", client.Send("NOOP\r\n"));
                    Assert.StartsWith("550", client.Send("VRFY x\r\n"));
                    Assert.StartsWith("250", client.Send("RSET\r\n"));
                    Assert.StartsWith("221", client.Send("QUIT\r\n"));
                    Assert.Null(client.ReadLine());
                }
                using (var client = new TestClient(server.Port))
                {
                    Assert.StartsWith("220", client.ReadLine());
                    // MAIL as the first command after the banner is answered with 221 and the
                    // connection is closed.
                    Assert.StartsWith("221", client.Send("MAIL FROM:<a@b.c>\r\n"));
                    Assert.Null(client.ReadLine());
                }
                using (var client = new TestClient(server.Port))
                {
                    Assert.StartsWith("220", client.ReadLine());
                    Assert.StartsWith("250", client.Send("HELO me\r\n"));
                    // HELP after HELO is also answered with 221 and ends the connection.
                    Assert.StartsWith("221", client.Send("HELP\r\n"));
                    Assert.Null(client.ReadLine());
                }
                // None of the three conversations finished a DATA block, so no mail may have been
                // reported.
                Assert.Empty(server.Mails);
            }
        }

        [Fact]
        public void MailsSeparatedByRsetOrANewMailAreReportedEachOnItsOwn()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server.Port))
            {
                Assert.StartsWith("220", client.ReadLine());
                Assert.StartsWith("250", client.Send("HELO me\r\n"));
                Assert.StartsWith("250", client.Send("MAIL FROM:<a@b.c>\r\n"));
                Assert.StartsWith("250", client.Send("RCPT TO:<x@y.z>\r\n"));
                Assert.StartsWith("354", client.Send("DATA\r\n"));
                Assert.StartsWith("250", client.Send("first\r\n.\r\n"));
                // RSET after a completed mail, and a bare MAIL at 179, each start a new envelope,
                // so three separate mails are expected.
                Assert.StartsWith("250", client.Send("RSET\r\n"));
                Assert.StartsWith("250", client.Send("MAIL FROM:<d@e.f>\r\n"));
                Assert.StartsWith("250", client.Send("RCPT TO:<g@h.i>\r\n"));
                Assert.StartsWith("354", client.Send("DATA\r\n"));
                // The body goes out in two packets 300 ms apart, so the server must join the
                // partial reads into one line before answering.
                Assert.StartsWith("250", client.Send("sec", "ond\r\n.\r\n"));
                Assert.StartsWith("250", client.Send("MAIL FROM:<j@k.l>\r\n"));
                Assert.StartsWith("250", client.Send("RCPT TO:<m@n.o>\r\n"));
                Assert.StartsWith("354", client.Send("DATA\r\n"));
                Assert.StartsWith("250", client.Send("third\r\n.\r\n"));
                Assert.StartsWith("221", client.Send("QUIT\r\n"));
                Assert.Null(client.ReadLine());
                Assert.Equal(3, server.Mails.Count);
                // FromAddress and ToAddresses keep the whole command line without its CRLF, and
                // Data keeps the terminating dot line.
                Assert.Equal("MAIL FROM:<a@b.c>", server.Mails[0].FromAddress);
                Assert.Equal(new[] { "RCPT TO:<x@y.z>" }, server.Mails[0].ToAddresses);
                Assert.Equal("first\r\n.\r\n", server.Mails[0].Data);
                Assert.Equal("MAIL FROM:<d@e.f>", server.Mails[1].FromAddress);
                Assert.Equal(new[] { "RCPT TO:<g@h.i>" }, server.Mails[1].ToAddresses);
                Assert.Equal("second\r\n.\r\n", server.Mails[1].Data);
                Assert.Equal("MAIL FROM:<j@k.l>", server.Mails[2].FromAddress);
                Assert.Equal(new[] { "RCPT TO:<m@n.o>" }, server.Mails[2].ToAddresses);
                Assert.Equal("third\r\n.\r\n", server.Mails[2].Data);
            }
        }

        [Fact]
        public void VerbsInLowerCaseAreServed()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server.Port))
            {
                Assert.StartsWith("220", client.ReadLine());
                Assert.StartsWith("250", client.Send("ehlo me\r\n"));
                Assert.StartsWith("250", client.Send("mail FROM:<a@b.c>\r\n"));
                Assert.StartsWith("250", client.Send("rcpt TO:<x@y.z>\r\n"));
                Assert.StartsWith("354", client.Send("data\r\n"));
                Assert.StartsWith("250", client.Send("hello\r\n.\r\n"));
                Assert.StartsWith("221", client.Send("quit\r\n"));
                Assert.Null(client.ReadLine());
                // Stored lines keep the client's lowercase verbs exactly as sent.
                Assert.Equal("mail FROM:<a@b.c>", server.Mails.Single().FromAddress);
                Assert.Equal(new[] { "rcpt TO:<x@y.z>" }, server.Mails.Single().ToAddresses);
                Assert.Equal("hello\r\n.\r\n", server.Mails.Single().Data);
            }
        }

        [Fact]
        public void ASilentClientIsCutAfterTheTimeoutWhileOthersAreServed()
        {
            using (var server = new TestServer())
            using (var silent = new TestClient(server.Port))
            {
                // The silent client holds a connection and then sends nothing while the other
                // client completes a full session.
                Assert.StartsWith("220", silent.ReadLine());
                using (var other = new TestClient(server.Port))
                {
                    Assert.StartsWith("220", other.ReadLine());
                    Assert.StartsWith("250", other.Send("HELO me\r\n"));
                    Assert.StartsWith("221", other.Send("QUIT\r\n"));
                }
                // Null means the server cut the idle connection; TestClient's 60000 ms
                // ReceiveTimeout bounds this wait, after which ReadLine throws instead.
                Assert.Null(silent.ReadLine());
                // The cut is reported as ClientConnectionException for the silent client's local
                // end point; the empty last argument fills one more placeholder, and because Count
                // matches by prefix any text after the expected part is not checked.
                Assert.True(server.Has("ClientConnectionException", silent.LocalEndPoint, ""));
                using (var next = new TestClient(server.Port))
                {
                    // A later client still gets the banner, so cutting one connection does not
                    // stop the listener.
                    Assert.StartsWith("220", next.ReadLine());
                }
            }
        }

        [Fact]
        public void The26thClientIsRefusedUntilOneLeaves()
        {
            using (var server = new TestServer())
            {
                // Twenty-five clients are opened and each receives the banner, filling every
                // connection the server accepts.
                var clients = Enumerable.Range(0, 25).Select(i => new TestClient(server.Port)).ToList();
                foreach (var client in clients) Assert.StartsWith("220", client.ReadLine());
                using (var refused = new TestClient(server.Port))
                {
                    // The 26th connection is closed without a banner and logged as
                    // ConnectionAlreadyUse.
                    Assert.Null(refused.ReadLine());
                    Assert.True(server.Has("ConnectionAlreadyUse"));
                    Assert.StartsWith("221", clients[0].Send("QUIT\r\n"));
                    Assert.Null(clients[0].ReadLine());
                    // The pause gives the server time to free the slot of the client that just
                    // quit before the next connection is tried.
                    Thread.Sleep(500);
                    using (var next = new TestClient(server.Port))
                    {
                        Assert.StartsWith("220", next.ReadLine());
                    }
                    // Only the earlier refusal is logged, so the freed slot was reused rather than
                    // refused.
                    Assert.Equal(1, server.Count("ConnectionAlreadyUse"));
                }
                // These clients are not in a using block, so they are closed here.
                clients.ForEach(client => client.Dispose());
            }
        }
    }
}
