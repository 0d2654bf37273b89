/*
 * Feeds small S-record, Intel HEX and binary files to FileData's parsers, which append the image
 * as uppercase hex text ending in 'i' and return false when the file cannot give an image.
 */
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
            // The records cover 0x1000–0x1003 and 0x1008–0x100B; the four missing bytes
            // 0x1004–0x1007 come out as FFFFFFFF.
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

        [Fact]
        public void HexJoinsDataRecordsSkipsAddressRecordsAndEndsAtTheEndRecord()
        {
            // The type 04 address record adds no bytes, and the record after the 01 end record is
            // left out of the image.
            string file = Write(":0400000001020304F2\r\n:020000040000FA\r\n:0400100005060708D8\r\n:00000001FF\r\n:0400200009090909C0\r\n");
            var image = new StringBuilder();

            Assert.True(FileData.HexAnalize(file, image));
            Assert.Equal("0102030405060708i", image.ToString());
        }

        [Theory]
        [InlineData(":0400000001020304\r\n:00000001FF\r\n")]   // a line shorter than its count says
        [InlineData(":00000006FA\r\n:00000001FF\r\n")]         // an unknown record type
        public void HexStopsWithoutAnImage(string text)
        {
            Assert.False(FileData.HexAnalize(Write(text), new StringBuilder()));
        }

        [Fact]
        public void BinGivesEachByteAsTwoHexDigits()
        {
            // Each byte becomes two uppercase digits, so 0xab gives "AB".
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[] { 0x00, 0xab, 0x10 });
            var image = new StringBuilder();

            Assert.True(FileData.BinAnalize(file, image));
            Assert.Equal("00AB10i", image.ToString());
        }
    }
}
