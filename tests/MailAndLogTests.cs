/*
 * Runs a small SMTP server on loopback port 25 to catch the mails the service sends when a
 * printer's status changes, and checks the daily status log together with the removal, at start,
 * of older logs and dated journal folders. Binding port 25 on Linux needs root or the right to
 * bind low ports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>Mail on a status change, the status log, and the removal of old logs and journals.</summary>
    public class MailAndLogTests
    {
        /// <summary>A mail server on 127.0.0.1:25 that takes every message it is sent.</summary>
        sealed class SmtpListener : IDisposable
        {
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 25);
            public readonly List<string> Messages = new List<string>();

            public SmtpListener()
            {
                listener.Start();
                // Accepts clients on a background thread and serves each on the thread pool;
                // Dispose stops the listener, which makes AcceptTcpClient throw SocketException
                // and ends the loop.
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            TcpClient client = listener.AcceptTcpClient();
                            ThreadPool.QueueUserWorkItem(_ => Serve(client));
                        }
                    }
                    catch (SocketException)
                    {
                    }
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Answers every command line with 250 except DATA, which gets 354 and collects the
            /// lines up to a lone "." joined with "\n"; QUIT or the end of the stream ends the
            /// session with 221.
            /// </summary>
            void Serve(TcpClient client)
            {
                using (client)
                {
                    var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                    var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                    writer.WriteLine("220 localhost");
                    for (string line; (line = reader.ReadLine()) != null && !line.StartsWith("QUIT");)
                    {
                        if (line.StartsWith("DATA"))
                        {
                            writer.WriteLine("354 end with .");
                            var message = new StringBuilder();
                            for (string text; (text = reader.ReadLine()) != ".";)
                            {
                                message.Append(text).Append('\n');
                            }
                            // Locked because several sessions may finish at the same time.
                            lock (Messages) Messages.Add(message.ToString());
                        }
                        writer.WriteLine("250 OK");
                    }
                    writer.WriteLine("221 bye");
                }
            }

            public void Dispose() => listener.Stop();
        }

        [Theory]
        [InlineData("0,0,0,0")]
        [InlineData("0,1,0,0")]
        public void AnErrorIsMailedOnceWhileItLastsWhereItsFlagBitIsSetAndClearsWhenItEnds(string options)
        {
            using (var smtp = new SmtpListener())
            using (var run = new ServiceRun())
            {
                // Both printers get the same raw status, but P1's mail flag is 1 and P2's is 2;
                // the single expected mail, with subject P1, means only flag 1 selects this error.
                run.Settings(options, "P1,uTP", "P2,uTP");
                foreach (var (printer, flag) in new[] { ("P1", 1), ("P2", 2) })
                {
                    run.Write("spool/" + printer + "/raw", new byte[] { 0x01 });
                    run.Write(@"C:\VelnerixDriver\" + printer + @"\mail_setting.ini",
                        "smtp=127.0.0.1\nport=25\nfrom=service@example.com\nto=admin@example.com\nflag=" + flag + "\n");
                }
                run.Start();

                // The result is not checked here; Assert.Single below catches both a missing mail
                // and a repeated one.
                ServiceRun.Wait(() => smtp.Messages.Count > 0);
                // Leaves two seconds for any repeated mail that would break Assert.Single.
                Thread.Sleep(2000);
                run.Write("spool/P1/raw", new byte[] { 0x00 });
                Assert.True(ServiceRun.Wait(() => run.Text(0x02, 0) == "Normal"));
                // Once the error ends the port status file is expected to read "0 0" under both
                // option sets.
                Assert.Equal("0 0", run.Read("spool/P1/portstatus").Trim());
                string mail = Assert.Single(smtp.Messages);
                Assert.Contains("\nSubject: P1\n", mail);
                // The body follows the blank line after the headers and holds the status text.
                Assert.EndsWith("\n\nNo paper\n", mail);
            }
        }

        [Fact]
        public void EachStatusChangeIsLoggedAndOldLogsAndJournalsAreRemovedAtStart()
        {
            // Log file names and journal folders use the local date as yyyyMMdd.
            string today = DateTime.Now.ToString("yyyyMMdd");
            using (var run = new ServiceRun())
            {
                run.Settings("0,1,0,0", "P1,uTP");
                run.Write("spool/P1/raw", new byte[] { 0x01 });
                run.Write(@"C:\VelnerixDriver\P1\current_setting.ini", "log=1\nremove=1\n");
                // One old and one current entry of each kind; only today's should survive the
                // start, while the folder named notes, which is not a date, stays.
                foreach (string kept in new[] { "20200101", today })
                {
                    run.Write(@"C:\VelnerixDriver\Log/P1_" + kept + ".log", "");
                    Directory.CreateDirectory(run.PathOf(@"C:\VelnerixDriver\P1\journal/" + kept));
                }
                Directory.CreateDirectory(run.PathOf(@"C:\VelnerixDriver\P1\journal/notes"));
                string log = @"C:\VelnerixDriver\\Log\P1_" + today + ".log";
                run.Start();

                Assert.True(ServiceRun.Wait(() => (run.Read(log) ?? "").Contains("No paper")));
                run.Write("spool/P1/raw", new byte[] { 0x00 });
                Assert.True(ServiceRun.Wait(() => run.Read(log).Contains("Normal")));
                // A first turn that runs before OnStart raises update_flag takes the start as coming online.
                Assert.Equal(new[] { "No paper", "Normal" }, run.Read(log).Split('\n').Where(l => l != "").Select(l => l.Substring(9))
                    .SkipWhile(l => l == "Online"));

                Assert.Equal(new[] { "P1_" + today + ".log" }, Directory.GetFiles(run.PathOf(@"C:\VelnerixDriver\Log")).Select(Path.GetFileName));
                Assert.Equal(new[] { today, "notes" }, Directory.GetDirectories(run.PathOf(@"C:\VelnerixDriver\P1\journal")).Select(Path.GetFileName).OrderBy(d => d));
            }
        }
    }
}
