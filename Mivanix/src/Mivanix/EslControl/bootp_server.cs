using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Firmware update of an EBS30/40 station: an MPACKET on UDP 9 reboots the station into its
    /// bootloader, its BOOTP request is answered with its address and the file name, and the file
    /// is then served over TFTP, 512 bytes a block from TFTP_DATA_PORT.
    /// </summary>
    internal class bootp_server
    {
        private const int BOOTP_LEN = 300;          // RFC 951 packet: fixed fields, sname, file, vend
        private const int BOOTP_CHADDR = 28;
        private const int BOOTP_FILE = 108;
        private const int TFTP_BLOCK = 512;
        private const int MPACKET_TRIES = 3;
        private const int REQUEST_TIMEOUT = 10000;  // ms waited for each request of the bootloader
        private const int ACK_TIMEOUT = 1000;
        private const int ACK_TRIES = 5;

        private readonly EbsBaseStation station;
        private readonly byte[] mac;
        private readonly IPAddress server;
        private readonly IPAddress stationIp;
        private volatile bool aborted = false;

        /// <summary>
        /// mac is the 6-byte hardware address of the station, server this host's address on the
        /// station's network and stationIp the address the station gets.
        /// </summary>
        internal bootp_server(EbsBaseStation station, byte[] mac, IPAddress server, IPAddress stationIp)
        {
            this.station = station;
            this.mac = mac;
            this.server = server;
            this.stationIp = stationIp;
        }

        /// <summary>
        /// Ends a running StartBOOTPUpdate with ERROR_ABORT.
        /// </summary>
        internal void Abort()
        {
            aborted = true;
        }

        /// <summary>
        /// Runs the whole update and returns when the station has acknowledged the last block or
        /// on the first failure, whose text is left in p.Message. targetNetworkExists tells that
        /// this host shares the station's subnet, where a BOOTP reply can be broadcast.
        /// </summary>
        internal Error_Code StartBOOTPUpdate(FirmwareUpdateParams p, FirmwareUpdateProgress progress, bool targetNetworkExists)
        {
            byte[] image;
            try
            {
                image = File.ReadAllBytes(p.FileName);
            }
            catch (Exception e)
            {
                return Fail(p, Error_Code.ERROR_FILE, "Could not read file (" + e.Message + ")");
            }
            string name = Path.GetFileName(p.FileName);
            UdpClient bootp = null, tftp = null, data = null;
            try
            {
                try
                {
                    bootp = new UdpClient(new IPEndPoint(IPAddress.Any, (int)Udp_Ports.BOOTP_SERVER_PORT));
                    bootp.EnableBroadcast = true;
                }
                catch (SocketException e)
                {
                    return Fail(p, Error_Code.ERROR_BOOTPD, "BOOTP server: " + e.Message);
                }
                try
                {
                    tftp = new UdpClient(new IPEndPoint(IPAddress.Any, (int)Udp_Ports.TFTP_PORT));
                    data = new UdpClient(new IPEndPoint(IPAddress.Any, (int)Udp_Ports.TFTP_DATA_PORT));
                }
                catch (SocketException e)
                {
                    return Fail(p, Error_Code.ERROR_TFTPD, "TFTP server: " + e.Message);
                }

                // The MPACKET: MARKER bytes, then the MAC repeated MAC_REP times. It is sent again
                // while no BOOTP request for this MAC comes.
                byte[] mpacket = new byte[(int)MPACKET.LEN];
                for (int i = 0; i < (int)MPACKET.HEADER_LEN; i++)
                    mpacket[i] = (byte)MPACKET.MARKER;
                for (int i = 0; i < (int)MPACKET.MAC_REP; i++)
                    Array.Copy(mac, 0, mpacket, (int)MPACKET.HEADER_LEN + i * (int)MPACKET.MAC_LEN, (int)MPACKET.MAC_LEN);
                byte[] request = null;
                for (int t = 0; t < MPACKET_TRIES && request == null && !aborted; t++)
                {
                    try
                    {
                        bootp.Send(mpacket, mpacket.Length, new IPEndPoint(stationIp, (int)Udp_Ports.MPACKET_PORT));
                    }
                    catch (Exception e)
                    {
                        return Fail(p, Error_Code.ERROR_MPACKET, "MPACKET: " + e.Message);
                    }
                    EslNetworkController.LogMessage(station, "MPACKET sent to " + stationIp);
                    int end = Environment.TickCount + REQUEST_TIMEOUT;
                    IPEndPoint from = null;
                    byte[] packet;
                    while (request == null && (packet = Receive(bootp, end - Environment.TickCount, ref from)) != null)
                    {
                        if (packet.Length >= BOOTP_FILE + 128 && packet[0] == (byte)Bootp_Commands.BOOTP_REQUEST && StartsWith(packet, BOOTP_CHADDR, mac))
                            request = packet;
                    }
                }
                if (request == null)
                    return Fail(p, Error_Code.ERROR_NO_RESPONSE, "No BOOTP request from base station");

                // The reply echoes the request up to chaddr (xid, flags, giaddr) and names the
                // station's address, this server and the file. It goes to ciaddr when the station
                // knows its address, else broadcast on a shared subnet, else to stationIp.
                byte[] reply = new byte[BOOTP_LEN];
                Array.Copy(request, reply, BOOTP_CHADDR + 16);
                reply[0] = (byte)Bootp_Commands.BOOTP_REPLY;
                stationIp.GetAddressBytes().CopyTo(reply, 16);
                server.GetAddressBytes().CopyTo(reply, 20);
                Encoding.ASCII.GetBytes(name).CopyTo(reply, BOOTP_FILE);
                IPAddress ciaddr = new IPAddress(new byte[] { request[12], request[13], request[14], request[15] });
                IPAddress to = !ciaddr.Equals(IPAddress.Any) ? ciaddr : targetNetworkExists ? IPAddress.Broadcast : stationIp;
                try
                {
                    bootp.Send(reply, reply.Length, new IPEndPoint(to, (int)Udp_Ports.BOOTP_CLIENT_PORT));
                }
                catch (SocketException e)
                {
                    return Fail(p, Error_Code.ERROR_BOOTPD, "BOOTP reply: " + e.Message);
                }
                EslNetworkController.LogMessage(station, "BOOTP reply sent to " + to + ": " + stationIp + ", " + name);

                IPEndPoint client = null;
                byte[] rrq = Receive(tftp, REQUEST_TIMEOUT, ref client);
                if (rrq == null)
                    return Fail(p, Error_Code.ERROR_NO_RESPONSE, "No TFTP request from base station");
                string file = rrq.Length > 2 ? Encoding.ASCII.GetString(rrq, 2, rrq.Length - 2).Split('\0')[0] : "";
                if (Opcode(rrq) != TFTP_Commands.TFTP_RRQ || file != name)
                    return Fail(p, Error_Code.ERROR_TFTPD, "TFTP: unexpected request for \"" + file + "\"");

                // The last block is shorter than TFTP_BLOCK, empty when the size is a multiple of it.
                int blocks = image.Length / TFTP_BLOCK + 1;
                uint percent = uint.MaxValue;
                for (int n = 1; n <= blocks; n++)
                {
                    int offset = (n - 1) * TFTP_BLOCK;
                    int len = Math.Min(TFTP_BLOCK, image.Length - offset);
                    byte[] block = new byte[4 + len];
                    block[1] = (byte)TFTP_Commands.TFTP_DATA;
                    block[2] = (byte)(n >> 8);
                    block[3] = (byte)n;
                    Array.Copy(image, offset, block, 4, len);
                    bool acked = false;
                    for (int t = 0; t < ACK_TRIES && !acked && !aborted; t++)
                    {
                        data.Send(block, block.Length, client);
                        int end = Environment.TickCount + ACK_TIMEOUT;
                        IPEndPoint from = null;
                        byte[] answer;
                        while (!acked && (answer = Receive(data, end - Environment.TickCount, ref from)) != null)
                        {
                            if (!from.Equals(client))
                                continue;
                            if (Opcode(answer) == TFTP_Commands.TFTP_ERROR)
                                return Fail(p, Error_Code.ERROR_TFTPD, "TFTP error from base station: " + Encoding.ASCII.GetString(answer, 4, answer.Length - 4).TrimEnd('\0'));
                            acked = Opcode(answer) == TFTP_Commands.TFTP_ACK && answer.Length >= 4 && answer[2] == block[2] && answer[3] == block[3];
                        }
                    }
                    if (!acked)
                        return Fail(p, Error_Code.ERROR_TFTPD, "No TFTP acknowledge for block " + n);
                    uint done = (uint)((long)(offset + len) * 100 / image.Length);
                    if (done != percent)
                    {
                        percent = done;
                        progress(p, FirmwareUpdateState.UploadProgress, percent);
                    }
                }
                EslNetworkController.LogMessage(station, "TFTP sent " + image.Length + " bytes of " + name);
                return Error_Code.ERROR_NONE;
            }
            catch (ThreadInterruptedException)
            {
                aborted = true;
                return Fail(p, Error_Code.ERROR_ABORT, null);
            }
            finally
            {
                bootp?.Close();
                tftp?.Close();
                data?.Close();
            }
        }

        /// <summary>
        /// Sets p.Message and returns code, or ERROR_ABORT once Abort was called.
        /// </summary>
        private Error_Code Fail(FirmwareUpdateParams p, Error_Code code, string message)
        {
            if (aborted)
            {
                p.Message = "Firmware update aborted";
                return Error_Code.ERROR_ABORT;
            }
            p.Message = message;
            EslNetworkController.LogMessage(station, "Firmware update: " + message);
            return code;
        }

        /// <summary>
        /// The next datagram within timeout ms, or null on timeout or abort. The short sleeps
        /// let Thread.Interrupt end the wait.
        /// </summary>
        private byte[] Receive(UdpClient u, int timeout, ref IPEndPoint from)
        {
            int end = Environment.TickCount + timeout;
            while (!aborted && end - Environment.TickCount > 0)
            {
                if (u.Client.Poll(20000, SelectMode.SelectRead))
                    return u.Receive(ref from);
                Thread.Sleep(1);
            }
            return null;
        }

        private static TFTP_Commands Opcode(byte[] b)
        {
            return b.Length < 2 ? 0 : (TFTP_Commands)((b[0] << 8) | b[1]);
        }

        private static bool StartsWith(byte[] b, int offset, byte[] value)
        {
            for (int i = 0; i < value.Length; i++)
                if (b[offset + i] != value[i])
                    return false;
            return true;
        }
    }
}
