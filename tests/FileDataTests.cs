using System.IO;
using System.Text;
using PrinterStatusService;
using Xunit;

namespace Tests
{
    public class FileDataTests
    {
        static string Write(string text)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, text);
            return file;
        }

        [Fact]
        public void MotFillsTheGapBetweenRecordsWithF()
        {
            string file = Write("S309000010000102030400\r\nS309000010080506070800\r\nS70500000000FA\r\n");
            var image = new StringBuilder();

            Assert.True(FileData.MotAnalize(file, image, out _));
            Assert.Equal("01020304" + "FFFFFFFF" + "05060708" + "i", image.ToString());
        }

        [Fact]
        public void MotWithoutEndRecordFails()
        {
            string file = Write("S309000010000102030400\r\n");

            Assert.False(FileData.MotAnalize(file, new StringBuilder(), out _));
        }
    }
}
