/*
 * Builds and parses command frames for base stations and labels. Cmd holds the shared frame: a
 * type byte, a command byte, a length byte and the payload, followed on output by a 16-bit CRC
 * stored low byte first. EslCmd puts an 8-byte MAC in front of the payload and counts it in the
 * length byte. BaseStationCmd only tags the frame as a base-station command. Cmd.Create chooses
 * the subclass for a received frame from its first byte.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Mivanix.EslControl
{
    class BaseStationCmd : Cmd
    {
        /// <summary>
        /// Hides the base int CmdId with a typed view; reads and writes both go through the same
        /// base field.
        /// </summary>
        internal new BsCmdId CmdId { get => (BsCmdId)base.CmdId; set => base.CmdId = (int)value; }
        internal BaseStationCmd() { Type= CmdType.BS; }
        internal BaseStationCmd( BsCmdId cmd ) { Type = CmdType.BS; CmdId = cmd; Data = new byte[0]; }
        internal BaseStationCmd( BsCmdId cmd, int length ) { Type=CmdType.BS; CmdId = cmd; Data= new byte[length]; }
        internal BaseStationCmd( BsCmdId cmd, byte[] data ) { Type = CmdType.BS; CmdId = cmd; Data = data; }
        /// <summary>
        /// Parses through the Cmd constructor, so Type comes from byte 0 of the frame rather than
        /// being forced to BS.
        /// </summary>
        internal BaseStationCmd ( byte[] cmd ):base ( cmd ) { }
    }

    class EslCmd : Cmd
    {
        private MAC_Address _mac;
        private const int MAC_LENGTH = 8;

        internal new EslCmdId CmdId { get => (EslCmdId)base.CmdId; set => base.CmdId = (int)value; }

        /// <summary>
        /// The encrypted constructor lowers this by 2, to 99.
        /// </summary>
        internal int MaxPacketSize = 101;
        internal EslCmd ( bool encrypted )
        {
            Type = CmdType.ESL;
            if ( encrypted )
                MaxPacketSize -= 2;
        }

        internal EslCmd ( byte[] packet )
        {
            if ( packet == null ) throw new ArgumentNullException ( "packet" );
            // The frame needs the header plus MAC at least, a length byte of at least 8, and
            // enough bytes for that length; any bytes past it, such as a CRC, are ignored.
            if ( packet.Length < HEADER_LENGTH + MAC_LENGTH || packet [2] < MAC_LENGTH || packet.Length < HEADER_LENGTH + packet [2] )
                throw new ArgumentException ( "packet does not contain valid data" );

            // Payload size is the length byte minus the MAC: a length of 10 gives 2 data bytes,
            // copied from offset 11 onward.
            byte[] data = new byte[packet [2] - MAC_LENGTH];
            for ( int i = 0; i < data.Length; i++ )
            {
                data [i] = packet [HEADER_LENGTH + MAC_LENGTH + i];
            }
            _mac = new MAC_Address ( packet, HEADER_LENGTH );

            Type = CmdType.ESL;
            CmdId = (EslCmdId)packet [1];
            Data = data;
        }

        /// <summary>
        /// Leaves Data null; ToByteArray and Length then treat the payload as empty.
        /// </summary>
        internal EslCmd ( MAC_Address mac, EslCmdId cmd )
        {
            Type = CmdType.ESL;
            _mac = mac;
            CmdId = cmd;
        }

        internal EslCmd ( MAC_Address mac, EslCmdId cmd, byte[] data )
        {
            Type = CmdType.ESL;
            _mac = mac;
            CmdId = cmd;
            Data = data;
        }

        internal UInt64 mac
        { 
            // Reading this needs a MAC to be set; the bool constructor leaves _mac null, and
            // ToByteArray needs it too.
            get { return _mac.Int64; }
            set { _mac = new MAC_Address ( value ); }
        }

        internal override byte[] ToByteArray()
        {
            CrcTool Tool = new CrcTool ( CrcTool.CrcCodeTypes.Crc16 );
            // 1 byte type
            int Length = ( ( Data != null ) ? Data.Length : 0) + MAC_LENGTH + HEADER_LENGTH;
            // Total size is header 3 + MAC 8 + data + 2 CRC bytes, so 4 data bytes give 17.
            TxPacket = new byte[Length + 2 ];  // 1-byte Length, 2-byte crc

            TxPacket[0] = (byte)Type;
            TxPacket[1] = (byte)CmdId;
            // The length byte counts MAC plus data, not header or CRC; the byte cast keeps only
            // the low 8 bits.
            TxPacket[2] = (byte)( ( ( Data != null ) ? Data.Length : 0 ) + MAC_LENGTH );
            _mac.CopyTo ( TxPacket, HEADER_LENGTH );     // 8 byte MAC
            if ( Data != null )
                Array.Copy ( Data, 0, TxPacket, HEADER_LENGTH + MAC_LENGTH, Data.Length );
            // The CRC covers every byte before the last two, header and MAC included; a CRC of
            // 0x1234 is stored as 0x34 then 0x12.
            UInt64 crc = Tool.ComputeCRC16 ( TxPacket, TxPacket.Length - 2, 0 ) & 0xFFFF;
            TxPacket[^2] = (byte)( crc & 0xFF );   // 2-byte CRC, LSB first
            TxPacket[^1] = (byte)( crc >> 8 );   // 2-byte CRC, MSB second
            return TxPacket;
        }

        internal override int Length()
        {
            // Matches the size ToByteArray allocates, without building the frame.
            return ( ( Data != null ) ? Data.Length : 0 ) + MAC_LENGTH + HEADER_LENGTH + 2;
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat ( "Cmd {0} {1}, MAC: ", Type, CmdId );

            if ( _mac != null )
            {
                builder.AppendFormat( "{0}", _mac.ToString() );
            }
            else
            {
                builder.AppendFormat ( "<null>" );
            }

            builder.AppendFormat ( " Data: " );
            if ( Data != null )
            {
                foreach ( byte b in Data )
                    builder.AppendFormat ( "{0:x2}", b );
            }
            return builder.ToString();
        }
    }

    class Cmd
    {
        internal CmdType      Type;
        internal int          CmdId;
        internal byte[]       Data;
        internal byte[]       TxPacket;
        internal const int    MAX_PACKET_SIZE = 102;
        internal const int    HEADER_LENGTH = 3;

        static internal Cmd Create(byte[] packet)
        {
            // Any first byte other than ESL is parsed as a base-station frame. The packet must
            // hold at least one byte, because byte 0 is read without a check.
            if ( packet [0] == (byte)CmdType.ESL )
                return new EslCmd ( packet );
            else return new BaseStationCmd ( packet );
        }

        internal Cmd() { }

        internal Cmd( CmdType type, int cmdId, byte[] data )
        {
            Type = type; CmdId = cmdId; Data = data;
        }

        internal Cmd ( byte[] cmd )
        {
            if ( cmd == null ) throw new ArgumentNullException ( "cmd" );
            // Accepts a frame whose declared length fits: {type, id, 2, a, b, crc, crc} yields
            // Data {a, b}, and the trailing bytes are ignored.
            if ( cmd.Length < HEADER_LENGTH || cmd.Length < HEADER_LENGTH + cmd [2] )
                throw new ArgumentException ( "cmd does not contain valid data" );

            Type = (CmdType)cmd [0];
            CmdId = cmd [1];
            Data = new byte[cmd [2]];
            Array.Copy ( cmd, HEADER_LENGTH, Data, 0, Data.Length );
        }

        internal virtual byte[] ToByteArray()
        {
            // Data must be non-null here, unlike in EslCmd's override; the built frame is also
            // kept in TxPacket.
            CrcTool Tool = new CrcTool(CrcTool.CrcCodeTypes.Crc16);

            // 1 byte type
            TxPacket = new byte[Data.Length + HEADER_LENGTH + 2 ];  // 1-byte Length, 2-byte crc

            TxPacket[0] = (byte)Type;
            TxPacket[1] = (byte)CmdId;
            TxPacket[2] = (byte)Data.Length;
            Array.Copy(Data, 0, TxPacket, HEADER_LENGTH, Data.Length);
            UInt64 crc = Tool.ComputeCRC16(TxPacket, TxPacket.Length - 2, 0) & 0xFFFF;
            TxPacket[^2] = (byte)( crc & 0xFF ); // LSB first
            TxPacket[^1] = (byte)( crc >> 8 ); // MSB second
            return TxPacket;
        }

        internal virtual int Length()
        {
            // Same total that ToByteArray builds: 5 data bytes give 10.
            return Data.Length + HEADER_LENGTH + 2; // 2-byte CRC
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            if ( Data != null && Data.Length > 0 )
            {
                // CmdId is always shown as a BsCmdId here; EslCmd overrides ToString with its own
                // id type.
                builder.AppendFormat ( "Cmd {0}, Data: ", (BsCmdId)CmdId );
                foreach ( byte b in Data )
                    builder.AppendFormat ( "{0:x2}", b );
            }
            else
            {
                builder.AppendFormat ( "Cmd {0}", (BsCmdId)CmdId ); 
            }

            return builder.ToString();
        }
    }
    

}
