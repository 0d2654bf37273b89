/*
 * Drives the service program through ServiceRun, one isolated folder and port per test. Install
 * writes a service-table entry compared field by field, and repeated install or uninstall prints a
 * notice instead of acting. Start opens the command server. A stopped spooler keeps both the
 * server and the printer workers from starting.
 */
using System.IO;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Tests
{
    /// <summary>Install and uninstall, start and stop, through the Service Control Manager stand-in.</summary>
    public class ServiceHostTests
    {
        [Fact]
        public void InstallsWithProjectInstallerValuesAndUninstallsOnce()
        {
            using (var run = new ServiceRun())
            {
                run.Run("/i");
                Assert.Equal(
                    "name=PrinterStatusService\ndisplay=Printer Status Service\ndescription=VELNERIX Printer Service\n" +
                    "start=Automatic\naccount=LocalSystem\nstatus=Stopped\n",
                    run.Read("scm/PrinterStatusService"));
                // An upper-case switch still reaches the install path, which reports the existing
                // entry.
                Assert.Contains("既にインストールされています。", run.Run("/I"));

                run.Run("/u");
                Assert.False(File.Exists(run.PathOf("scm/PrinterStatusService")));
                Assert.Contains("サービスがインストールされていません。", run.Run("/u"));
            }
        }

        [Fact]
        public void StartsTheCommandServerAndStopsWhenTold()
        {
            using (var run = new ServiceRun())
            {
                // Settings also writes remote_setting.ini, which gives the server its command
                // port.
                run.Settings("0,0,0,0", "P1,uTP");
                run.Start();

                // Sends the bytes 3, 1, 0.
                byte[] list = run.Ask(0x01, 0);
                // The leading 4 is the byte count of "P1" in UTF-16 (two characters, two bytes
                // each).
                Assert.Equal(new byte[] { 4 }, new[] { list[0] });
                Assert.Equal("P1", Encoding.Unicode.GetString(list, 1, 4));
                Assert.Equal(0, list[5]);
                Assert.True(run.Stop());
            }
        }

        [Fact]
        public void WithTheSpoolerNotRunningStartsNoWorkerAndNoServer()
        {
            using (var run = new ServiceRun(spoolerRunning: false))
            {
                run.Settings("0,0,0,0", "P1,uTP");
                run.Write("spool/P1/raw", new byte[] { 0x62 });
                run.Start();

                // No listener is open, so the connection is refused.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", run.CommandPort));
                // No worker picked up the queued raw byte, so no port status file appears within
                // two seconds.
                Assert.False(ServiceRun.Wait(() => File.Exists(run.PathOf("spool/P1/portstatus")), 2));
                Assert.True(run.Stop());
            }
        }
    }
}
