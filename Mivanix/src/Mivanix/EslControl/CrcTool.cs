namespace Mivanix.EslControl
{
    /// <summary>
    /// Packet checksum of the station protocol: CRC-16/KERMIT (CCITT polynomial 0x1021, bits
    /// reflected, no final XOR; the frame check of IEEE 802.15.4). "123456789" from 0 gives 0x2189.
    /// </summary>
    internal class CrcTool
    {
        internal enum CrcCodeTypes
        {
            Crc16,
        }

        /// <summary>
        /// Crc16 is the only type.
        /// </summary>
        internal CrcTool(CrcCodeTypes type)
        {
        }

        /// <summary>
        /// CRC of the first length bytes of data, starting from crc.
        /// </summary>
        internal uint ComputeCRC16(byte[] data, int length, ushort crc)
        {
            uint value = crc;
            for (int i = 0; i < length; i++)
            {
                value ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    value = (value & 1) != 0 ? (value >> 1) ^ 0x8408 : value >> 1;
            }
            return value;
        }
    }
}
