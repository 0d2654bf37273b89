/*
 * Runs the menu through ServiceRun to save settings into
 * C:\VelnerixService\PrinterStatusService.ini and show them back, then checks that the service's
 * loader reads the options from the file the menu saved.
 */
using Xunit;

namespace Tests
{
    /// <summary>The menu shows and changes the settings that the service reads.</summary>
    public class MenuTests
    {
        const string Settings = @"C:\VelnerixService\PrinterStatusService.ini";

        [Fact]
        public void SavedSettingsAreShownBackWithoutEmptyNamesAndABadOptionSavesNothing()
        {
            using (var run = new ServiceRun())
            {
                // The fifth option value is shown as Printing status; the entry ",AL" has no name,
                // so it is left out and P2 is numbered 2.
                run.RunMenu("1,0,1,3,1", "P1,SK1", ",AL", "P2,uTP");
                string shown = run.RunMenu();

                Assert.StartsWith("Printer Status Menu  Ver 2.02\n", shown);
                Assert.Contains("Long status: 1\nMulti status: 0\nAuto response: 1\nSpooler check time: 3\nPrinting status: 1\n" +
                                "Printer 1: P1 (SK1)\nPrinter 2: P2 (uTP)\n", shown);
                Assert.DoesNotContain("Printer 3", shown);

                // A non-number in the second option is refused, and the unchanged listing
                // afterwards shows that P3 was not saved either.
                Assert.Contains("not a number", run.RunMenu("1,x,1,3,1", "P3,AL"));
                Assert.Equal(shown, run.RunMenu());
            }
        }

        [Fact]
        public void TheServiceTakesTheOptionsOfAFileTheMenuSaved()
        {
            using (var run = new ServiceRun())
            {
                run.RunMenu("1,1,1,3,0", "P1,SK1");
                string[] printers = new string[8], types = new string[8];
                int longStatus = 0, multiStatus = 0, autoResponse = 0, spoolerCheck = 0;

                // The loader returns only the first four option values; the menu's fifth, 0 here,
                // is not among them.
                int count = PrinterStatusService.ConfigData.pss_ini_file_load(run.PathOf(Settings), ref printers, ref types,
                    ref longStatus, ref multiStatus, ref autoResponse, ref spoolerCheck);

                Assert.Equal(1, count);
                Assert.Equal(new[] { 1, 1, 1, 3 }, new[] { longStatus, multiStatus, autoResponse, spoolerCheck });
            }
        }
    }
}
