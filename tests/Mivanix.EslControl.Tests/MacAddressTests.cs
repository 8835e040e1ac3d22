/*
 * Checks MAC_Address parsing from strings and byte arrays, its printed forms and CopyTo, and that
 * bad input gives a zero, invalid address instead of an exception.
 */
using Xunit;

namespace Mivanix.EslControl.Tests
{
    public class MacAddressTests
    {
        [Theory]
        [InlineData("00124B0000123456")]
        [InlineData("00124b123456")]
        [InlineData("00:12:4B:12:34:56")]
        [InlineData("00-12-4B-12-34-56")]
        [InlineData("00.12.4B.00.00.12.34.56")]
        [InlineData("A0000123456")]
        [InlineData("A0123456")]
        public void StringForms_ParseToOneAddress(string input)
        {
            MAC_Address mac = new MAC_Address(input);

            // Every form parses to 0x00124B0000123456; the 12-digit and six-group forms lack the
            // middle 0000, which is filled in, e.g. 00124B and 123456 become 00124B0000123456.
            Assert.Equal(0x00124B0000123456UL, mac.Int64);
            Assert.True(mac.IsValid);
            Assert.Equal("A0000123456", mac.ToString());
            Assert.Equal("A0000123456", mac.ToMediumString());
            Assert.Equal("00124B0000123456", mac.ToLongString());
            // ToHex48String prints the six-byte form, leaving out the two middle zero bytes.
            Assert.Equal("00.12.4B.12.34.56", mac.ToHex48String());
        }

        [Fact]
        public void BForm_PrintsShortAndMediumForms()
        {
            MAC_Address mac = new MAC_Address("B0123456");

            Assert.Equal(0x3889DC0000123456UL, mac.Int64);
            Assert.Equal("B0123456", mac.ToString());
            Assert.Equal("B0000123456", mac.ToMediumString());
        }

        [Fact]
        public void ByteArraysOf8And6_ParseToOneAddress()
        {
            // The nine-byte array is read from offset 1, so the leading FF is skipped; the
            // six-byte array is read with an explicit length of 6 and gives the same address.
            MAC_Address mac8 = new MAC_Address(new byte[] { 0xFF, 0x00, 0x12, 0x4B, 0x00, 0x00, 0x12, 0x34, 0x56 }, 1);
            MAC_Address mac6 = new MAC_Address(new byte[] { 0x00, 0x12, 0x4B, 0x12, 0x34, 0x56 }, 0, 6);

            Assert.Equal(0x00124B0000123456UL, mac8.Int64);
            Assert.True(mac8.Equals(mac6));
        }

        [Fact]
        public void CopyTo_WritesSixByteFormAtOffset()
        {
            byte[] b = new byte[8];
            new MAC_Address(0x00124B0000123456UL).CopyTo(b, 2);

            // The first two bytes stay zero, and CopyTo writes six bytes with the middle 00 00 of
            // the 64-bit value dropped.
            Assert.Equal(new byte[] { 0, 0, 0x00, 0x12, 0x4B, 0x12, 0x34, 0x56 }, b);
        }

        [Theory]
        [InlineData("12345")]
        [InlineData("00124B00001234G6")]
        public void InvalidInput_GivesInvalidZeroAddress(string input)
        {
            MAC_Address mac = new MAC_Address(input);

            Assert.Equal(0UL, mac.Int64);
            Assert.False(mac.IsValid);
        }
    }
}
