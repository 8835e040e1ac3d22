/*
 * Checks that base station and label commands serialise to frames of their stated length ending in
 * a CRC-16, and that Cmd.Create parses these frames back to the same type, id and data. It also
 * checks that Cmd.Create rejects the two short packets with an ArgumentException.
 */
using System;
using System.Linq;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    public class PacketTests
    {
        [Fact]
        public void BaseStationCmd_FramedAndParsedBack()
        {
            Assert.Equal(new byte[] { 0x42, 0x03, 0x00, 0xA6, 0x99 }, new BaseStationCmd(BsCmdId.VERSION).ToByteArray());

            BaseStationCmd cmd = new BaseStationCmd(BsCmdId.RF_CHANNEL, new byte[] { 11, 0x22 });
            byte[] frame = cmd.ToByteArray();

            Assert.Equal(cmd.Length(), frame.Length);
            AssertCrc(frame);
            BaseStationCmd parsed = Assert.IsType<BaseStationCmd>(Cmd.Create(frame));
            Assert.Equal(BsCmdId.RF_CHANNEL, parsed.CmdId);
            Assert.Equal(new byte[] { 11, 0x22 }, parsed.Data);
        }

        [Fact]
        public void EslCmd_FramedAndParsedBack()
        {
            MAC_Address mac = new MAC_Address("A0000123456");
            EslCmd cmd = new EslCmd(mac, EslCmdId.LED_CONTROL_CMD, new byte[] { 1, 2, 3 });
            byte[] frame = cmd.ToByteArray();

            Assert.Equal(cmd.Length(), frame.Length);
            // After three leading bytes the label frame holds the eight bytes of the 64-bit MAC,
            // high byte first: 00 12 4B 00 00 12 34 56 for A0000123456.
            Assert.Equal(new byte[] { 0x45, 0x0B, 11, 0x00, 0x12, 0x4B, 0x00, 0x00, 0x12, 0x34, 0x56 }, frame.Take(11));
            AssertCrc(frame);
            EslCmd parsed = Assert.IsType<EslCmd>(Cmd.Create(frame));
            Assert.Equal(EslCmdId.LED_CONTROL_CMD, parsed.CmdId);
            Assert.Equal(mac.Int64, parsed.mac);
            Assert.Equal(new byte[] { 1, 2, 3 }, parsed.Data);
        }

        [Theory]
        [InlineData(new byte[] { 0x42, 0x03, 0x04, 0x01 })]
        [InlineData(new byte[] { 0x45, 0x00, 0x08, 0x00, 0x12, 0x4B })]
        public void TruncatedPacket_Rejected(byte[] packet)
        {
            Assert.Throws<ArgumentException>(() => Cmd.Create(packet));
        }

        /// <summary>
        /// The last two bytes are the CRC of the rest, low byte first.
        /// </summary>
        private static void AssertCrc(byte[] frame)
        {
            // The CRC is taken over every byte except the last two.
            uint crc = new CrcTool(CrcTool.CrcCodeTypes.Crc16).ComputeCRC16(frame, frame.Length - 2, 0);
            // The shift binds tighter than |, so the last byte becomes the CRC's high byte.
            Assert.Equal(crc, (uint)(frame[^2] | frame[^1] << 8));
        }
    }
}
