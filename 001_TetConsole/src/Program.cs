/*
 * Runs an SMTP server on the loopback address at port 25 and prints its state messages and each
 * received mail's sender, recipients and data to the console. Both handlers are attached before
 * Start is called, and Abort runs once console input arrives.
 */
using System;
using System.Linq;
using System.Net;
using TELLAVO;
using TELLAVO.Smtp;
using TELLAVO.Base;

namespace TetConsole {
    class Program {
        static void Main(string[] args) {
            SmtpServer smtp = new SmtpServer(IPAddress.Parse("127.0.0.1"), 25);
            smtp.ChangeStateMessage += new ChangeStateMessageHandler(smtp_ChangeStateMessage);
            smtp.ReceiveCompleted += new SmtpConversationUnit.ReceiveCompletedHandler(smtp_ReceiveCompleted);
            smtp.Start();
            // Blocks the main thread until console input arrives, keeping the process alive while
            // the server runs.
            Console.Read();
            smtp.Abort();
        }

        private static void smtp_ReceiveCompleted(object sender, ReceiveCompletedEventArgs e) {
            Console.Write("From:{0}\r\nTo:{1}\r\n{2}\r\n",
                e.Data.FromAddress,
                String.Join(",", e.Data.ToAddresses),
                e.Data.Data
            );
        }
        private static void smtp_ChangeStateMessage(object source, ChangeStateMessageEventArgs e) {
            System.Console.WriteLine(e.Message);
        }
    }
}
