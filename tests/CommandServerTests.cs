/*
 * Starts the service through ServiceRun and drives its TCP command server, checking each reply:
 * three-byte OK or NG answers, the version and status texts, the processing flag that holds the
 * polling workers, the restart command that runs a script, and the firmware upload. An uploaded
 * image has to reach the printer's output wrapped in TableData's FW_WRITE_TRANS and
 * FW_WRITE_START.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using PrinterStatusService;
using Xunit;

namespace Tests
{
    /// <summary>The TCP command server of the started service.</summary>
    public class CommandServerTests
    {
        /// <summary>
        /// Replies end in a NUL byte, so these three-byte arrays include the terminator in the
        /// comparison.
        /// </summary>
        static readonly byte[] Ok = Encoding.ASCII.GetBytes("OK\0"), Ng = Encoding.ASCII.GetBytes("NG\0");

        [Fact]
        public void AnswersVersionAndOnlineAndTheProcessingFlagPausesTheWorkers()
        {
            using (var run = new ServiceRun())
            {
                run.Settings("0,0,0,0", "P1,SK1");
                run.Sk1("P1", new byte[4]);
                run.Start();

                Assert.True(run.WaitOnline(0));
                Assert.Contains(run.CommandPort, LocalPrinterTests.LoopbackListeners());   // this machine's clients only
                Assert.Equal("V1.23", run.Text(0x04, 0));

                Assert.Equal(Ok, run.Ask(0x08, 0));
                // Gives the worker a moment to finish a turn already under way before the raw
                // status changes.
                System.Threading.Thread.Sleep(500);
                run.Write("spool/P1/raw", new byte[] { 0x00, 0x00, 0x01, 0x00 });
                // Wait is given 2 seconds and is expected to time out, meaning the status text
                // stays Normal while processing is held.
                Assert.False(ServiceRun.Wait(() => run.Text(0x02, 0) != "Normal", 2));

                Assert.Equal(Ok, run.Ask(0x07, 0));
                // Command 0x07 releases the workers, so the changed raw status is expected to show
                // as No paper.
                Assert.True(ServiceRun.Wait(() => run.Text(0x02, 0) == "No paper"));
            }
        }

        [Fact]
        public void RestartLaunchesPssRestart()
        {
            // Mono turns the code's C:\VelnerixDriver\PssRestart into /VelnerixDriver/PssRestart.
            const string restart = "/VelnerixDriver/PssRestart";
            // Remembers whether the test created the folder, so the finally block removes it only
            // in that case.
            bool made = !Directory.Exists("/VelnerixDriver");
            using (var run = new ServiceRun())
            {
                try
                {
                    Directory.CreateDirectory("/VelnerixDriver");
                    File.WriteAllText(restart, "#!/bin/sh\necho launched > '" + run.PathOf("restarted") + "'\n");
                    System.Diagnostics.Process.Start("chmod", "+x " + restart).WaitForExit();
                    run.Settings("0,0,0,0", "P1,uTP");
                    run.Start();

                    Assert.Equal(Ok, run.Ask(0x06, 0));
                    Assert.True(ServiceRun.Wait(() => run.Read("restarted") == "launched\n"));
                }
                finally
                {
                    File.Delete(restart);
                    if (made) Directory.Delete("/VelnerixDriver");
                }
            }
        }

        /// <summary>
        /// Frames an upload as 8, 0x03, 0, 0 followed by the image length as four big-endian bytes
        /// (BitConverter gives little-endian here, hence Reverse); the 40-character image below is
        /// sent with 00 00 00 28.
        /// </summary>
        static byte[] Upload(ServiceRun run, string image)
        {
            byte[] file = Encoding.ASCII.GetBytes(image);
            byte[] length = BitConverter.GetBytes(file.Length).Reverse().ToArray();
            return run.Send(new byte[] { 8, 0x03, 0, 0 }.Concat(length).Concat(file).ToArray());
        }

        [Fact]
        public void AnUploadedImageReachesThePrinterFramedAndOneThatDoesNotParseAnswersNg()
        {
            using (var run = new ServiceRun())
            {
                run.Settings("0,0,0,0", "P1,uTP");
                run.Write("spool/P1/raw", new byte[1]);
                run.Start();
                Assert.True(run.WaitOnline(0));

                Assert.Equal(Ok, Upload(run, "S309000010000102030400\r\nS70500000000FA\r\n"));
                // Removes earlier output so only the bytes written by command 0x00 are compared.
                File.Delete(run.PathOf("spool/P1/out"));
                Assert.Equal(Ok, run.Ask(0x00, 0));
                Assert.Equal(TableData.FW_WRITE_TRANS.Concat(Encoding.ASCII.GetBytes("01020304i")).Concat(TableData.FW_WRITE_START), run.Out("P1"));
                Assert.True(ServiceRun.Wait(() => !File.Exists(run.PathOf(@"C:\VelnerixDriver\P1\work_file.bin"))));

                // The upload itself is accepted; the image is checked only when command 0x00 tries
                // to write it, which answers NG.
                Assert.Equal(Ok, Upload(run, "junk\r\n"));
                Assert.Equal(Ng, run.Ask(0x00, 0));

                // 10 of the 100 bytes announced: NG once the timeout has passed, and the server goes on.
                Assert.Equal(Ng, run.Send(new byte[] { 8, 0x03, 0, 0, 0, 0, 0, 100 }.Concat(new byte[10]).ToArray()));
                Assert.Equal("TRUE", run.Text(0x05, 0));
            }
        }
    }
}
