// Stand-in for the station's bootloader side of the EBS30/40 firmware path, which can't be had
// here: on an MPACKET for its MAC it asks BOOTP for its address and file, fetches the file over
// TFTP, acknowledging each block, and then restarts the station.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace RfStation
{
    internal class BootpStation
    {
        private const int Tries = 5;
        private readonly Func<ulong> stationMac;
        private readonly Action reboot;

        /// <summary>
        /// stationMac gives the station's 64-bit MAC; reboot is called once the image is whole.
        /// </summary>
        internal BootpStation(Func<ulong> stationMac, Action reboot)
        {
            this.stationMac = stationMac;
            this.reboot = reboot;
        }

        /// <summary>
        /// Waits for MPACKETs on UDP 9 until the process ends. One counts when it is 6 bytes 0xAA and
        /// then 4 times one of the station's MACs: the 6-byte form of its 64-bit MAC (the bytes that
        /// ToHex48String prints) or a MAC of one of its network interfaces.
        /// </summary>
        public void Run()
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 9)))
            {
                Console.WriteLine("bootp: waiting for MPACKET on UDP 9");
                while (true)
                {
                    IPEndPoint from = null;
                    byte[] mpacket = udp.Receive(ref from);
                    byte[] mac = mpacket.Skip(6).Take(6).ToArray();
                    if (mpacket.Length != 30 || mpacket.Take(6).Any(b => b != 0xAA) ||
                        Enumerable.Range(1, 3).Any(i => !mpacket.Skip(6 + 6 * i).Take(6).SequenceEqual(mac)) ||
                        !OwnMacs().Any(own => own.SequenceEqual(mac)))
                    {
                        Console.WriteLine("bootp: MPACKET from " + from + " ignored");
                        continue;
                    }
                    try
                    {
                        byte[] image = Update(mac, from.Address);
                        Console.WriteLine("bootp: " + image.Length + " bytes received, rebooting");
                        reboot();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("bootp: update failed: " + e.Message);
                    }
                }
            }
        }

        private byte[][] OwnMacs()
        {
            ulong m = stationMac();
            byte[] mac48 = new[] { 56, 48, 40, 16, 8, 0 }.Select(shift => (byte)(m >> shift)).ToArray();
            return NetworkInterface.GetAllNetworkInterfaces().Select(n => n.GetPhysicalAddress().GetAddressBytes())
                                   .Concat(new[] { mac48 }).ToArray();
        }

        /// <summary>
        /// Sends the BOOTP request (RFC 951, no address known yet) to the server that sent the
        /// MPACKET, then fetches the file of the reply from its siaddr.
        /// </summary>
        private static byte[] Update(byte[] mac, IPAddress server)
        {
            using (var bootp = new UdpClient(new IPEndPoint(IPAddress.Any, 68)))
            {
                bootp.Client.ReceiveTimeout = 2000;
                byte[] request = new byte[300];
                request[0] = 1;     // BOOTREQUEST
                request[1] = 1;     // Ethernet
                request[2] = 6;
                byte[] xid = new byte[4];
                new Random().NextBytes(xid);
                xid.CopyTo(request, 4);
                mac.CopyTo(request, 28);
                for (int t = 0; t < Tries; t++)
                {
                    bootp.Send(request, request.Length, new IPEndPoint(server, 67));
                    IPEndPoint from = null;
                    byte[] reply;
                    try
                    {
                        reply = bootp.Receive(ref from);
                    }
                    catch (SocketException)
                    {
                        continue;
                    }
                    if (reply.Length < 236 || reply[0] != 2 || !reply.Skip(4).Take(4).SequenceEqual(request.Skip(4).Take(4)))
                        continue;
                    var yiaddr = new IPAddress(reply.Skip(16).Take(4).ToArray());
                    var siaddr = new IPAddress(reply.Skip(20).Take(4).ToArray());
                    string file = Encoding.ASCII.GetString(reply, 108, 128).Split('\0')[0];
                    Console.WriteLine("bootp: reply from " + from + ": address " + yiaddr + ", file " + siaddr + ":" + file);
                    return Fetch(yiaddr, siaddr, file);
                }
                throw new IOException("no BOOTP reply");
            }
        }

        /// <summary>
        /// TFTP read of file from server:69 (RFC 1350, octet mode) from the address BOOTP gave, which
        /// must be this station's. Each block is acknowledged to the port it came from; the file is
        /// whole at the first block shorter than 512 bytes.
        /// </summary>
        private static byte[] Fetch(IPAddress local, IPAddress server, string file)
        {
            using (var tftp = new UdpClient(new IPEndPoint(local, 0)))
            {
                tftp.Client.ReceiveTimeout = 2000;
                var image = new MemoryStream();
                byte[] packet = Encoding.ASCII.GetBytes("\0\u0001" + file + "\0octet\0");
                var to = new IPEndPoint(server, 69);
                for (int block = 1, tries = 0; ;)
                {
                    tftp.Send(packet, packet.Length, to);
                    IPEndPoint from = null;
                    byte[] datagram;
                    try
                    {
                        datagram = tftp.Receive(ref from);
                    }
                    catch (SocketException)
                    {
                        if (++tries == Tries)
                            throw new IOException("no TFTP data block " + block);
                        continue;
                    }
                    if (datagram.Length >= 4 && datagram[1] == 5)
                        throw new IOException("TFTP error " + datagram[3] + ": " + Encoding.ASCII.GetString(datagram, 4, datagram.Length - 4));
                    if (datagram.Length < 4 || datagram[1] != 3)
                        continue;
                    tries = 0;
                    to = from;
                    packet = new byte[] { 0, 4, datagram[2], datagram[3] };
                    if (((datagram[2] << 8) | datagram[3]) != (block & 0xFFFF))
                        continue;   // a block sent again: acknowledged again
                    image.Write(datagram, 4, datagram.Length - 4);
                    block++;
                    if (datagram.Length < 4 + 512)
                    {
                        tftp.Send(packet, packet.Length, to);
                        return image.ToArray();
                    }
                }
            }
        }
    }
}
