// Stand-in for the link between the driver and an RF base station (a TCP connection or the serial
// line): reads and writes the frames of packet.cs, checked with CrcTool, and runs the labels that
// talk through the station while the link is up.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Mivanix.EslControl;

namespace RfStation
{
    internal class Session
    {
        internal readonly bool Network;
        internal readonly List<Label> Labels;
        private readonly Station station;
        private readonly Stream stream;
        private readonly Timer pollTimer;
        private readonly CrcTool crc = new CrcTool(CrcTool.CrcCodeTypes.Crc16);

        /// <summary>
        /// Memory units taken by image transfers in progress.
        /// </summary>
        internal int Reserved;

        internal Session(Station station, Stream stream, bool network)
        {
            this.station = station;
            this.stream = stream;
            Network = network;
            Labels = station.LabelMacs.Select(m => new Label(station, this, new MAC_Address(m))).ToList();
            pollTimer = new Timer(Poll, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Serves the link until it ends.
        /// </summary>
        internal void Run()
        {
            station.Add(this);
            pollTimer.Change(0, Station.PollMs);
            try
            {
                while (true)
                {
                    byte[] head = new byte[Cmd.HEADER_LENGTH];
                    if (!ReadFull(head, 0, 1))
                        break;
                    // Anything but a frame start is skipped until the next one.
                    if (head[0] != (byte)CmdType.BS && head[0] != (byte)CmdType.ESL)
                        continue;
                    if (!ReadFull(head, 1, 2))
                        break;
                    byte[] frame = new byte[Cmd.HEADER_LENGTH + head[2] + 2];
                    head.CopyTo(frame, 0);
                    if (!ReadFull(frame, Cmd.HEADER_LENGTH, head[2] + 2))
                        break;
                    uint sum = crc.ComputeCRC16(frame, frame.Length - 2, 0) & 0xFFFF;
                    if (frame[frame.Length - 2] != (byte)sum || frame[frame.Length - 1] != (byte)(sum >> 8))
                    {
                        Console.WriteLine("CRC error, frame dropped: " + BitConverter.ToString(frame));
                        continue;
                    }
                    Cmd cmd = Cmd.Create(frame);
                    Console.WriteLine("<< " + cmd);
                    if (cmd is EslCmd eslCmd)
                        Labels.FirstOrDefault(l => l.Mac.Int64 == eslCmd.mac)?.Handle(eslCmd);
                    else
                        station.Handle(this, (BaseStationCmd)cmd);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
            }
            pollTimer.Dispose();
            station.Remove(this);
            Console.WriteLine("link closed");
        }

        private bool ReadFull(byte[] buf, int offset, int count)
        {
            while (count > 0)
            {
                int n = stream.Read(buf, offset, count);
                if (n <= 0)
                    return false;
                offset += n;
                count -= n;
            }
            return true;
        }

        internal void Send(Cmd cmd)
        {
            byte[] frame = cmd.ToByteArray();
            try
            {
                lock (stream)
                    stream.Write(frame, 0, frame.Length);
                Console.WriteLine(">> " + cmd);
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
            }
        }

        internal void Close()
        {
            stream.Close();
        }

        /// <summary>
        /// The radio restarts: it reports BOOT_EVENT, and the labels join it again.
        /// </summary>
        internal void Restart()
        {
            Send(new BaseStationCmd(BsCmdId.BOOT_EVENT));
            Reserved = 0;
            foreach (Label l in Labels)
                l.Restart();
        }

        private void Poll(object state)
        {
            lock (Labels)
                foreach (Label l in Labels)
                    l.Tick();
        }
    }
}
