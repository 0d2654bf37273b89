using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>Local printers (spooler port 127.0.0.1) and their print data port.</summary>
    public class LocalPrinterTests
    {
        /// <summary>The ports listened on at 127.0.0.1, from /proc/net/tcp (state 0A).</summary>
        internal static int[] LoopbackListeners()
        {
            return File.ReadAllLines("/proc/net/tcp").Skip(1)
                .Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(f => f[3] == "0A" && f[1].StartsWith("0100007F:"))
                .Select(f => Convert.ToInt32(f[1].Substring(9), 16)).ToArray();
        }

        [Fact]
        public void ATcpPortGetsAListenerThatServesAndClosesAndMinusOneGetsNone()
        {
            using (var run = new ServiceRun())
            {
                int port = ServiceRun.FreePort();
                run.Settings("0,0,0,0", "L1,uTP", "L2,uTP");
                run.Write("spool/L1/port", "127.0.0.1");
                run.Write("spool/L2/port", "127.0.0.1");
                run.Write(@"C:\VelnerixDriver\L1\current_setting.ini", "tcp_port=" + port + "\n");
                run.Write(@"C:\VelnerixDriver\L2\current_setting.ini", "tcp_port=-1\n");
                // Listeners already open before the start are subtracted, so the next assertion
                // sees only those the service added.
                int[] before = LoopbackListeners();
                run.Start();

                Assert.True(ServiceRun.Wait(() => LoopbackListeners().Contains(port)));
                // Exactly one new listener besides the command port, which shows that L2 with -1
                // got none.
                Assert.Equal(new[] { port }, LoopbackListeners().Except(before).Except(new[] { run.CommandPort }));
                using (var client = new TcpClient("127.0.0.1", port))
                {
                    // A pause inside the print data keeps the connection; the sender's end closes it.
                    client.GetStream().Write(new byte[] { 0x1b }, 0, 1);
                    Thread.Sleep(500);
                    // A readable socket would mean data or a close from the far side; false means
                    // the connection is still open.
                    Assert.False(client.Client.Poll(0, SelectMode.SelectRead));
                    client.GetStream().Write(new byte[] { 0x40 }, 0, 1);
                    client.Client.Shutdown(SocketShutdown.Send);
                    client.ReceiveTimeout = 5000;
                    // A read of 0 bytes means the service closed its side after the client shut
                    // down sending.
                    Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
                }
                Assert.True(run.Stop());
            }
        }
    }
}
