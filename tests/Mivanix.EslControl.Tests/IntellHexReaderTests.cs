/*
 * Tests IntellHexReader on small Intel HEX files written into a fresh temporary folder for each
 * test instance, which Dispose deletes with its contents. Record builds the lines, so their
 * checksums are right unless a test writes a broken line itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    public class IntellHexReaderTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "ihx" + Guid.NewGuid().ToString("N"));

        public IntellHexReaderTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// One Intel HEX record: length, address, type, data and checksum.
        /// </summary>
        private static string Record(int address, int type, byte[] data)
        {
            // The bytes before the checksum are the data length, the address's high and low byte,
            // the record type and then the data; only the low 16 bits of address are used.
            byte[] rec = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
            // The checksum is the two's complement of the byte sum, so all bytes including it add
            // up to zero modulo 256; e.g. the end record 00 00 00 01 sums to 1 and gets FF, giving
            // ":00000001FF".
            byte sum = (byte)-rec.Sum(b => b);
            return ":" + string.Concat(rec.Select(b => b.ToString("X2"))) + sum.ToString("X2");
        }

        private string Write(params string[] lines)
        {
            string file = Path.Combine(dir, "fw.hex");
            File.WriteAllLines(file, lines);
            return file;
        }

        [Fact]
        public void Load_FindsVersionAndVariant()
        {
            // 0x890 starts with 'I' but its 4th character is no letter, so the next layout, at
            // 0x6890, holds the version.
            string file = Write(
                Record(0x0890, 0, Encoding.ASCII.GetBytes("IB10")),
                Record(0x6890, 0, Encoding.ASCII.GetBytes("IBVV0042")),
                // A type 5 record's eight digits: its upper half moves the next data to 0x100A0.
                Record(0, 5, new byte[] { 0x00, 0x01, 0xC0, 0xDE }),
                Record(0x00A0, 0, new byte[] { 0x5A }),
                Record(0, 1, new byte[0]));

            IntellHexReader reader = new IntellHexReader(file, 0);

            Assert.Equal(FirmwareUpdateState.FirmwareFileValid, reader.Status);
            Assert.Equal("IBVV0042", reader.Version);
            // StartOffset lies 0x90 below the address where the version was found: 0x6890 - 0x90 =
            // 0x6800.
            Assert.Equal(0x6800u, reader.StartOffset);
            Assert.Equal(EslVariant.EE290, reader.vInfo.Variant);
            // TopAddress is one past the highest data byte, so the single byte at 0x100A0 gives
            // 0x100A1.
            Assert.Equal(0x100A1u, reader.TopAddress);
            Assert.Equal(0x5A, reader[0x100A0]);
        }

        [Theory]
        [InlineData(null, "doesn't exist")]
        [InlineData("not a hex file", "Invalid firmware file")]
        [InlineData(":1G08900049424D56", "Invalid firmware file (")]
        public void BadFile_ReportedInStatusAndMessage(string content, string message)
        {
            // A null content stands for a file that is never written, so the reader gets a path
            // that does not exist.
            string file = content == null ? Path.Combine(dir, "missing.hex") : Write(content);

            IntellHexReader reader = new IntellHexReader(file, 0);

            // All three cases give the same status and differ only in the message; in the third
            // line the second character, G, is not a hex digit.
            Assert.Equal(FirmwareUpdateState.FilewareFileNotValid, reader.Status);
            Assert.Contains(message, reader.Message);
        }
    }
}
