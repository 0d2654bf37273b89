/*
 * Starts the service with printers of the SK1, AL and uTP types, fed raw status through
 * ServiceRun's spool files, and checks what reaches the spooler and the status text answered by
 * command 0x02. With the second option at 0 the result goes to each printer's portstatus file,
 * with 1 to its status file, and the texts follow the locale given by Language. Further tests
 * cover holding a long status, auto-response while no job is queued, and the reset sequence after
 * a printer comes back online.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>Status polling, and going offline and online, on the started service.</summary>
    public class PollingTests
    {
        /// <summary>
        /// The three queries the reset sequence is expected to begin with.
        /// </summary>
        static readonly byte[] TypeQuery = { 0x1d, 0x49, 0x67 }, RomQuery = { 0x1d, 0x49, 0x65 }, SwitchQuery = { 0x12, 0x52, 0x08 };

        [Theory]
        [InlineData("0,0,0,0", "C.UTF-8", "portstatus", "2 3", "2 7", "2 8", "No paper", "Open cover", "Hardware error")]
        [InlineData("0,1,0,0", "ja_JP.UTF-8", "status", "16", "4194304", "5242880", "用紙切れ", "カバーオープン", "ハードウェアエラー+カバーオープン")]
        public void ErrorsOfEachTypeReachTheSpoolerAndTheStatusText(string options, string language, string spoolerFile,
            string sk1, string al, string utp, string sk1Text, string alText, string utpText)
        {
            using (var run = new ServiceRun { Language = language })
            {
                run.Settings(options, "P1,SK1", "P2,AL", "P3,uTP");
                run.Sk1("P1", new byte[] { 0x00, 0x00, 0x01, 0x00 });
                run.Write("spool/P2/raw", new byte[] { 0x10, 0x02, 0x00, 0x33, 0x30, 0x00, 0x10, 0x03 });
                run.Write("spool/P3/raw", new byte[] { 0x0e });
                run.Start();

                string[] expected = { sk1, al, utp, sk1Text, alText, utpText };
                // ResetLM can rewrite a spooler file at start, so the verdict is what the wait saw.
                string[] seen = null;
                // seen is assigned inside the condition, so a failure message shows the last
                // values observed.
                Assert.True(ServiceRun.Wait(() => (seen = Seen(run, spoolerFile)).SequenceEqual(expected)), string.Join(" | ", seen));

                // A lasting status is pushed once, not on every turn: a mark after it stays.
                string[] marked = { "spool/P2/" + spoolerFile, "spool/P3/" + spoolerFile };
                // Only P2 and P3 are marked; for 2 seconds neither file may be rewritten, which
                // would drop the mark.
                foreach (string file in marked) File.AppendAllText(run.PathOf(file), "kept");
                Assert.False(ServiceRun.Wait(() => marked.Any(f => !run.Read(f).EndsWith("kept")), 2));
            }
        }

        static string[] Seen(ServiceRun run, string spoolerFile)
        {
            // Gives the three spooler files, trimmed and "" when missing, followed by the status
            // texts of printers 0 to 2.
            return new[] { "P1", "P2", "P3" }.Select(p => (run.Read("spool/" + p + "/" + spoolerFile) ?? "").Trim())
                .Concat(new byte[] { 0, 1, 2 }.Select(i => run.Text(0x02, i))).ToArray();
        }

        [Fact]
        public void WithLongStatusTheDrawingWaitStaysForThreeTurnsAfterItEnds()
        {
            using (var run = new ServiceRun())
            {
                // The first option, long status, is 1 here.
                run.Settings("1,0,0,0", "P1,SK1");
                run.Sk1("P1", new byte[] { 0x00, 0x00, 0x00, 0x02 });
                run.Start();
                Assert.True(run.WaitOnline(0));
                Assert.True(ServiceRun.Wait(() => run.Read("spool/P1/portstatus") == "2 4\n"));

                run.Write("spool/P1/raw", new byte[] { 0x00, 0x00, 0x04, 0x00 });   // near end
                Thread.Sleep(500);   // three turns take at least 750 ms
                // Half a second after the status changes the old value is still expected.
                Assert.Equal("2 4\n", run.Read("spool/P1/portstatus"));
                Assert.True(ServiceRun.Wait(() => run.Read("spool/P1/portstatus") == "2 5\n"));
            }
        }

        [Fact]
        public void AutoResponseRepeatsOnlyWhileNoJobIsQueued()
        {
            byte[] autoResponse = { 0x1d, 0x61, 0x01 };
            using (var run = new ServiceRun())
            {
                run.Settings("0,0,1,0", "P1,uTP");
                run.Write("spool/P1/raw", new byte[1]);
                // One queued job, which is expected to suppress the auto-response.
                run.Write("spool/P1/jobs/1", "");
                run.Start();
                Assert.True(run.WaitOnline(0));
                int atStart = run.Out("P1").Length;   // ResetLM's
                // No output beyond the start sequence may appear for 2 seconds while the job
                // exists.
                Assert.False(ServiceRun.Wait(() => run.Out("P1").Length > atStart, 2));

                File.Delete(run.PathOf("spool/P1/jobs/1"));
                // At least two auto-responses after the job goes, and the next assertion expects
                // them back to back.
                Assert.True(ServiceRun.Wait(() => run.Out("P1").Length >= atStart + 2 * autoResponse.Length));
                Assert.Equal(autoResponse.Concat(autoResponse), run.Out("P1").Skip(atStart).Take(6));
            }
        }

        [Fact]
        public void OfflineGetsWaitOnceAndOnlineAgainResetsThePrinter()
        {
            using (var run = new ServiceRun())
            {
                run.Settings("0,1,0,0", "P1,SK1");
                run.Sk1("P1", new byte[4]);
                // initialize=2 with initfile is expected to add the file's bytes to the end of the
                // reset sequence.
                run.Write(@"C:\VelnerixDriver\P1\current_setting.ini", "initialize=2\ninitfile=init.bin\n");
                run.Write("init.bin", new byte[] { 0x1b, 0x40 });
                byte[] reset = TypeQuery.Concat(RomQuery).Concat(SwitchQuery)
                    .Concat(new byte[] { 0x12, 0x4b, 0x08, 0x45 })               // switch 0x05 back with 0x40
                    .Concat(new byte[] { 0x1d, 0x61, 0x0e, 0x12, 0x23, 0x01 })   // SK1 auto-response commands
                    .Concat(new byte[] { 0x1b, 0x40 }).ToArray();                // the init file
                run.Start();
                Assert.True(run.WaitOnline(0));

                run.Write("spool/P1/offline", "");
                Assert.True(ServiceRun.Wait(() => run.Read("spool/P1/status") == "128\n" && run.Text(0x02, 0) == "Offline"));
                File.Delete(run.PathOf("spool/P1/status"));
                // The deleted status file must not come back within 2 seconds, so the offline
                // status is written once only.
                Assert.False(ServiceRun.Wait(() => File.Exists(run.PathOf("spool/P1/status")), 2));

                // Clears earlier output so only the bytes sent after coming online are compared.
                File.Delete(run.PathOf("spool/P1/out"));
                File.Delete(run.PathOf("spool/P1/offline"));
                // The result is not checked; the exact comparison below catches missing or extra
                // bytes.
                ServiceRun.Wait(() => run.Out("P1").Length >= reset.Length);
                Assert.Equal(reset, run.Out("P1"));
            }
        }
    }
}
