// Stand-in for an RF base station (EBS30/40 radio): the settings it keeps across connections and
// restarts, and its answers to the station commands in the frames of the driver.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mivanix.EslControl;

namespace RfStation
{
    internal class Station
    {
        /// <summary>
        /// Free memory for image transfers, in the units of the IMAGE_UPDATE_REQ answer
        /// (2 per image plus 1 per frame), and the heap that MEMORY_STATS reports, in bytes.
        /// </summary>
        internal const int MemoryUnits = 0x4000, HeapBytes = 0x20000;

        internal byte Channel = 15;
        internal ushort PanId = 0x1234, LanId = 0x0001, MinLoad = 0, MaxLoad = 500;
        internal string Name = "RfStation", Version;
        internal MAC_Address Mac;
        internal bool DynamicPoll = true;
        internal readonly List<string> LabelMacs = new List<string>();
        internal readonly HashSet<ulong> VerifyError = new HashSet<ulong>();
        internal const int PollMs = 1000;

        /// <summary>
        /// Firmware received by SOFTWARE_DATA and not yet executed.
        /// </summary>
        internal readonly List<byte> Upload = new List<byte>();
        private readonly List<Session> sessions = new List<Session>();
        private readonly Random random = new Random();

        internal void Add(Session s) { lock (sessions) sessions.Add(s); }
        internal void Remove(Session s) { lock (sessions) sessions.Remove(s); }

        /// <summary>
        /// A restart of the networked station: its TCP clients are dropped.
        /// </summary>
        internal void Reboot()
        {
            Console.WriteLine("restart: dropping the TCP clients");
            lock (sessions)
                foreach (Session s in sessions.Where(s => s.Network).ToList())
                    s.Close();
        }

        /// <summary>
        /// Version of the uploaded firmware: 8 characters at 0x90 of the image, or at its start.
        /// </summary>
        internal string UploadVersion
        {
            get
            {
                lock (Upload)
                {
                    foreach (int at in new[] { 0x90, 0 })
                        if (Upload.Count >= at + 8 && Upload[at] == 'I')
                            return Encoding.ASCII.GetString(Upload.Skip(at).Take(8).ToArray());
                    return null;
                }
            }
        }

        /// <summary>
        /// Uploaded firmware that is for labels rather than for the station itself.
        /// </summary>
        internal string LabelFirmware
        {
            get
            {
                string version = UploadVersion;
                return version != null && !new[] { "IBC", "IBM", "IBU" }.Contains(version.Substring(0, 3)) ? version : null;
            }
        }

        internal int HeapFree
        {
            get
            {
                lock (sessions)
                    return HeapBytes - Upload.Count - sessions.Sum(s => s.Labels.Sum(l => l.StoredBytes));
            }
        }

        /// <summary>
        /// Answers a station command, each with a frame of the same id; a get has no data, a set
        /// carries the new value and is answered with the value now in force.
        /// </summary>
        internal void Handle(Session session, BaseStationCmd cmd)
        {
            byte[] d = cmd.Data;
            byte[] reply;
            switch (cmd.CmdId)
            {
                case BsCmdId.RF_CHANNEL:
                    if (d.Length == 1 && d[0] >= 11 && d[0] <= 26)
                        Channel = d[0];
                    reply = new[] { Channel };
                    break;
                case BsCmdId.VERSION:
                    if (d.Length > 0 && d[0] == 2)
                        reply = LabelFirmware == null ? new byte[0] : new byte[] { 2 }.Concat(Encoding.ASCII.GetBytes(LabelFirmware)).ToArray();
                    else
                        reply = Encoding.ASCII.GetBytes(Version);
                    break;
                case BsCmdId.PAN_ID:
                    if (d.Length == 2)
                        PanId = (ushort)(d[0] << 8 | d[1]);
                    reply = U16(PanId);
                    break;
                case BsCmdId.LAN_ID:
                    if (d.Length == 2)
                        LanId = (ushort)(d[0] << 8 | d[1]);
                    reply = U16(LanId);
                    break;
                case BsCmdId.LOCAL_NAME:
                    if (d.Length > 0)
                        Name = Encoding.ASCII.GetString(d);
                    reply = Encoding.ASCII.GetBytes(Name);
                    break;
                case BsCmdId.MAC_ADDRESS:
                    if (d.Length == 8)
                        Mac = new MAC_Address(d, 0);
                    reply = new byte[8];
                    Mac.CopyTo(reply, 0);
                    break;
                case BsCmdId.MIN_MAX_ESL_COUNT:
                    if (d.Length == 4)
                    {
                        MinLoad = (ushort)(d[0] << 8 | d[1]);
                        MaxLoad = (ushort)(d[2] << 8 | d[3]);
                    }
                    reply = U16(MinLoad).Concat(U16(MaxLoad)).ToArray();
                    break;
                case BsCmdId.DYNAMIC_POLL_INT_CMD:
                    if (d.Length == 1)
                        DynamicPoll = d[0] == 1;
                    reply = new[] { (byte)(DynamicPoll ? 1 : 0) };
                    break;
                case BsCmdId.MEMORY_STATS:
                    reply = U32(HeapFree);
                    break;
                case BsCmdId.ENERGY_SCAN:
                    // [0] scans channels 11 to 26, [0][first][last] that range: one energy level each.
                    int first = d.Length == 3 ? d[1] : 11, last = d.Length == 3 ? d[2] : 26;
                    reply = Enumerable.Range(first, Math.Max(0, last - first + 1))
                                      .Select(ch => (byte)(random.Next(5, 30) + (ch == Channel ? 60 : 0))).ToArray();
                    break;
                case BsCmdId.RF_TEST:
                    // [channel][time u16][mode]..: 0 when the radio went into the test mode.
                    reply = new[] { (byte)(d.Length >= 4 && d[0] >= 11 && d[0] <= 26 ? 0 : 1) };
                    Console.WriteLine("RF test mode {0} on channel {1} for {2} s", d.Length >= 4 ? d[3] : 0, d.Length > 0 ? d[0] : 0, d.Length >= 3 ? d[1] << 8 | d[2] : 0);
                    break;
                case BsCmdId.SOFTWARE_DATA:
                    // [sequence nr][data]; 0 starts a new upload.
                    lock (Upload)
                    {
                        if (d[0] == 0)
                            Upload.Clear();
                        Upload.AddRange(d.Skip(1));
                    }
                    reply = new[] { d[0] };
                    break;
                case BsCmdId.SOFTWARE_EXECUTE:
                    string version = UploadVersion;
                    if (version == null || LabelFirmware != null)
                    {
                        session.Send(new BaseStationCmd(BsCmdId.UNKNOWN_ERROR));
                        return;
                    }
                    Console.WriteLine("executing firmware {0} ({1} bytes)", version, Upload.Count);
                    Version = version;
                    lock (Upload)
                        Upload.Clear();
                    session.Send(new BaseStationCmd(cmd.CmdId));
                    session.Restart();
                    return;
                case BsCmdId.RESET:
                    session.Send(new BaseStationCmd(cmd.CmdId));
                    session.Restart();
                    return;
                case BsCmdId.PURGE:
                    // [] drops everything queued, [label MAC] that label's commands; the driver
                    // waits for no answer, so it is only acknowledged.
                    foreach (Label l in session.Labels.Where(l => d.Length < 8 || l.Mac.Int64 == new MAC_Address(d, 0).Int64))
                        l.Purge();
                    session.Send(new BaseStationCmd(BsCmdId.ACKNOWLEDGED));
                    return;
                case BsCmdId.ACTIVATE:
                    // [time] opens the reactivation window for every label, [time][variant letter]
                    // [LAN u16][first MAC][last MAC] (MACs least significant byte first) for some.
                    List<Label> back = new List<Label>();
                    if (d.Length > 0 && d[0] != 0)
                    {
                        ulong low = d.Length >= 20 ? BitConverter.ToUInt64(d, 4) : 0, high = d.Length >= 20 ? BitConverter.ToUInt64(d, 12) : ulong.MaxValue;
                        back = session.Labels.Where(l => l.Deactivated && l.Mac.Int64 >= low && l.Mac.Int64 <= high
                                                         && (d.Length < 20 || d[1] == Label.VariantLetter)).ToList();
                    }
                    session.Send(new BaseStationCmd(cmd.CmdId, new[] { (byte)back.Count }));
                    back.ForEach(l => l.Reactivate());
                    return;
                case BsCmdId.REPORT_ALL_ESLS:
                    List<Label> joined = session.Labels.Where(l => l.Associated).ToList();
                    session.Send(new BaseStationCmd(cmd.CmdId, U16((ushort)joined.Count)));
                    joined.ForEach(l => l.Associate());
                    return;
                default:
                    session.Send(new BaseStationCmd(BsCmdId.UNKNOWN_ERROR));
                    return;
            }
            session.Send(new BaseStationCmd(cmd.CmdId, reply));
        }

        internal static byte[] U16(ushort v)
        {
            return new[] { (byte)(v >> 8), (byte)v };
        }

        internal static byte[] U32(int v)
        {
            return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        }
    }
}
