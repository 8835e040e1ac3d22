namespace Mivanix.EslControl
{
    /// <summary>
    /// Writes and reads packet fields, most significant byte first, and moves offset past them.
    /// </summary>
    internal static class BinArray
    {
        internal static void WriteByte(byte[] buf, byte value, ref int offset)
        {
            buf[offset++] = value;
        }

        internal static void WriteUInt16(byte[] buf, ushort value, ref int offset)
        {
            buf[offset++] = (byte)(value >> 8);
            buf[offset++] = (byte)value;
        }

        /// <summary>
        /// The 8-byte MAC, as MAC_Address.CopyTo writes it.
        /// </summary>
        internal static void WriteMAC(byte[] buf, MAC_Address mac, ref int offset)
        {
            mac.CopyTo(buf, offset);
            offset += 8;
        }

        internal static uint ReadUInt32(byte[] buf, ref int offset)
        {
            uint value = (uint)buf[offset++] << 24;
            value |= (uint)buf[offset++] << 16;
            value |= (uint)buf[offset++] << 8;
            value |= buf[offset++];
            return value;
        }
    }
}
