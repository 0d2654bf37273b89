using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ConfigDataTests
    {
        [Fact]
        public void ServiceSettingsGiveFlagsAndPrintersAndSkipOtherLines()
        {
            // Checks that pss_ini_file_load takes the four option values from the first line and
            // keeps only printer lines with exactly a name and a type; the unnumbered assembly
            // attribute turns off parallel test runs across the whole test assembly.
            string file = Path.GetTempFileName();
            // P2 has three fields and P3 has one, so both are skipped and the count is 2.
            File.WriteAllText(file, "1,1,0,3\r\nP1,SK1\r\nP2,AL,extra\r\nP3\r\nP4,uTP\r\n");
            string[] printers = new string[8], types = new string[8];
            int longStatus = 0, multiStatus = 0, autoResponse = 0, spoolerCheck = 0;

            int count = PrinterStatusService.ConfigData.pss_ini_file_load(file, ref printers, ref types,
                ref longStatus, ref multiStatus, ref autoResponse, ref spoolerCheck);

            Assert.Equal(2, count);
            Assert.Equal(new[] { "P1", "P4" }, new[] { printers[0], printers[1] });
            Assert.Equal(new[] { "SK1", "uTP" }, new[] { types[0], types[1] });
            Assert.Equal(new[] { 1, 1, 0, 3 }, new[] { longStatus, multiStatus, autoResponse, spoolerCheck });
        }
    }
}
