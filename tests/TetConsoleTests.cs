/*
 * Runs the built TetConsole program under mono as a child process and holds an SMTP session with
 * it on port 25. It then sends Enter and checks the exact standard output: the start-up lines, the
 * connect line, the received mail printed as From, To and body, the disconnect line and the two
 * stop lines. Expected texts come from TestServer.Message, so they follow the server's resource
 * templates.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace TELLAVO.Tests
{
    public class TetConsoleTests
    {
        [Fact]
        public void TheProgramPrintsAReceivedMailAndStopsOnEnter()
        {
            // The path climbs from the test output folder to the console project's Debug net48
            // build, so that program must be built first.
            var info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "../../../../001_TetConsole/bin/Debug/net48/TetConsole.exe"))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // LANG and StandardOutputEncoding both name UTF-8, so the child writes and the test
            // decodes message text with the same encoding.
            info.EnvironmentVariables["LANG"] = "C.UTF-8";
            using (var program = Process.Start(info))
            {
                try
                {
                    Assert.Equal(TestServer.Message("TryingStartServer"), program.StandardOutput.ReadLine());
                    Assert.Equal(TestServer.Message("WaitingForClientConnection"), program.StandardOutput.ReadLine());
                    object endPoint;
                    using (var client = new TestClient(25))
                    {
                        endPoint = client.LocalEndPoint;
                        Assert.StartsWith("220", client.ReadLine());
                        Assert.StartsWith("250", client.Send("EHLO me\r\n"));
                        Assert.StartsWith("250", client.Send("MAIL FROM:<a@b.c>\r\n"));
                        Assert.StartsWith("250", client.Send("RCPT TO:<x@y.z>\r\n"));
                        Assert.StartsWith("250", client.Send("RCPT TO:<p@q.r>\r\n"));
                        Assert.StartsWith("354", client.Send("DATA\r\n"));
                        // The terminating dot line is sent in its own packet 300 ms later.
                        Assert.StartsWith("250", client.Send("hello\r\nworld\r\n", ".\r\n"));
                        Assert.StartsWith("221", client.Send("QUIT\r\n"));
                        Assert.Null(client.ReadLine());
                    }
                    // The empty line is the Enter that makes the program stop.
                    program.StandardInput.WriteLine();
                    // ReadToEnd returns only once the program closes its output. Each WriteLine
                    // ends in "\n", and the mail appears as the From line, the comma-joined To
                    // line, then the body with its dot line and a trailing CRLF.
                    Assert.Equal(TestServer.Message("ClientConnectionFrom", endPoint) + "\n"
                        + "From:MAIL FROM:<a@b.c>\r\nTo:RCPT TO:<x@y.z>,RCPT TO:<p@q.r>\r\nhello\r\nworld\r\n.\r\n\r\n"
                        + TestServer.Message("ExitedClientConnection", endPoint) + "\n"
                        + TestServer.Message("WaitingForThreadStop") + "\n"
                        + TestServer.Message("StopServer") + "\n", program.StandardOutput.ReadToEnd());
                    Assert.True(program.WaitForExit(10000));
                }
                finally
                {
                    // Kills the child if an assertion failed before it exited, so it does not keep
                    // holding port 25.
                    if (!program.HasExited) program.Kill();
                }
            }
        }
    }
}
