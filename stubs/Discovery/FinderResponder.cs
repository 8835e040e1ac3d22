// Stand-in for a base station's EBSfinder responder (station firmware), which can't be had here:
// answers the discover probe on UDP 23 with the station's status reply.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Discovery
{
    internal static class FinderResponder
    {
        private const int ReplyLength = 69;

        /// <summary>
        /// finder NAME VARIANT-LETTER MAC ADDRESS PORT PANID LANID CHANNEL VERSION[_LINK], PANID and
        /// LANID in hex, e.g. finder EBS50-1 G 00:12:4B:12:34:56 10.57.0.2 8080 1A2B 0042 15 1.05_eth.
        /// Answers every probe (0xFF, length 4, command 2, all bytes summing to 0) until ended.
        /// </summary>
        internal static void Run(string[] args)
        {
            byte[] reply = BuildReply(args);
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 23)))
            {
                Console.WriteLine("finder: " + args[1] + " answering on UDP 23");
                while (true)
                {
                    IPEndPoint from = null;
                    byte[] probe = udp.Receive(ref from);
                    if (probe.Length == 4 && probe[0] == 0xFF && probe[1] == 4 && probe[2] == 2 && probe.Sum(b => b) % 256 == 0)
                    {
                        udp.Send(reply, reply.Length, from);
                        Console.WriteLine("finder: answered " + from);
                    }
                }
            }
        }

        /// <summary>
        /// Status reply: 0xFE, length, command 2, variant, id, 5-8 station IP, 9-14 MAC, 15-16 port,
        /// 17-18 PAN, 19-50 name, 51-56 version, 57 channel, 58-59 LAN, 60-67 link, 68 checksum
        /// (all bytes sum to 0); numbers big-endian.
        /// </summary>
        private static byte[] BuildReply(string[] args)
        {
            byte[] reply = new byte[ReplyLength];
            reply[0] = 0xFE;
            reply[1] = ReplyLength;
            reply[2] = 2;
            reply[3] = (byte)args[2][0];
            IPAddress.Parse(args[4]).GetAddressBytes().CopyTo(reply, 5);
            string mac = new string(args[3].Where(Uri.IsHexDigit).ToArray());
            for (int i = 0; i < 6; i++)
                reply[9 + i] = Convert.ToByte(mac.Substring(i * 2, 2), 16);
            WriteUInt16(reply, 15, ushort.Parse(args[5]));
            WriteUInt16(reply, 17, Convert.ToUInt16(args[6], 16));
            Encoding.ASCII.GetBytes(args[1], 0, Math.Min(32, args[1].Length), reply, 19);
            string[] version = args[9].Split(new[] { '_' }, 2);
            Encoding.ASCII.GetBytes(version[0], 0, Math.Min(6, version[0].Length), reply, 51);
            reply[57] = byte.Parse(args[8]);
            WriteUInt16(reply, 58, Convert.ToUInt16(args[7], 16));
            if (version.Length > 1)
                Encoding.ASCII.GetBytes(version[1], 0, Math.Min(8, version[1].Length), reply, 60);
            reply[ReplyLength - 1] = (byte)-reply.Sum(b => b);
            return reply;
        }

        private static void WriteUInt16(byte[] data, int offset, ushort value)
        {
            data[offset] = (byte)(value >> 8);
            data[offset + 1] = (byte)value;
        }
    }
}
