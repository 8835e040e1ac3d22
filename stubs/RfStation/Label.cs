// Stand-in for an electronic shelf label (an EE290, 296x128 black and white) as its base station
// relays it: it joins, polls, reports its info, takes images and answers the label commands.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mivanix.EslControl;

namespace RfStation
{
    /// <summary>
    /// Simulates one label's replies to its station, keeping its state (info values, image frames
    /// by image id and frame number, and memory units reserved per image) under a lock on the
    /// label. A Tick on a label that is not deactivated sends ASSOCIATE until the label has joined.
    /// After that it sends POLL, INFO every tenth poll and a firmware step: from progress 0, one
    /// tick sends data 50 and the next finishes with the new version. Handle answers label commands
    /// through the session and stores IMAGE_DATA frames. Verify lists up to 48 missing frames; for
    /// a complete image it sets IMAGE_ID and returns that image's reserved units to
    /// session.Reserved.
    /// </summary>
    internal class Label
    {
        internal const byte VariantLetter = (byte)'V';
        private const int ReportRatio = 10;

        internal MAC_Address Mac;
        internal bool Associated, Deactivated;
        private readonly Station station;
        private readonly Session session;
        private readonly bool losesFrames;
        private readonly Random random = new Random();
        private Dictionary<EslInfoIds, byte[]> info;
        private readonly Dictionary<byte, SortedDictionary<ushort, byte[]>> images = new Dictionary<byte, SortedDictionary<ushort, byte[]>>();
        private readonly HashSet<int> lost = new HashSet<int>();
        private readonly Dictionary<byte, int> reserved = new Dictionary<byte, int>();
        private int polls, firmwareProgress = -1;
        private string firmwareVersion, version = "IBVA0050";

        internal Label(Station station, Session session, MAC_Address mac)
        {
            this.station = station;
            this.session = session;
            Mac = mac;
            losesFrames = station.VerifyError.Contains(mac.Int64);
            info = Defaults();
        }

        /// <summary>
        /// The info values as INFO carries them: [id][length][value], numbers big-endian.
        /// </summary>
        private Dictionary<EslInfoIds, byte[]> Defaults()
        {
            const ushort poll = Station.PollMs / 1000;
            return new Dictionary<EslInfoIds, byte[]>
            {
                { EslInfoIds.DISPLAY_VARIANT, new byte[] { (byte)EslVariant.EE290 } },
                { EslInfoIds.ESL_VERSION, Encoding.ASCII.GetBytes(version) },
                { EslInfoIds.BATT_VOLTAGE, new byte[] { 6 } },
                { EslInfoIds.ASSOCIATE_INTERVAL, Station.U16(3277) },
                { EslInfoIds.POLLING_INTERVAL, Station.U16(poll) },
                { EslInfoIds.POLLING_TIMEOUT, Station.U16(60) },
                { EslInfoIds.RX_LQI, new byte[] { 200 } },
                { EslInfoIds.IMAGE_ID, Station.U16(0) },
                { EslInfoIds.REPORT_RATIO, Station.U16(ReportRatio) },
                { EslInfoIds.BOOT_COUNTER, Station.U16(1) },
                { EslInfoIds.TEMPERATURE_FACT, new byte[] { 25 } },
                { EslInfoIds.CHANNEL_LIST_EXT, Station.U32((int)(EslScanChannelType.CH11 | EslScanChannelType.CH15 | EslScanChannelType.CH20 | EslScanChannelType.CH25)) },
                { EslInfoIds.DISPLAY_OPTIONS, new byte[] { 0 } },
                { EslInfoIds.BACKLIGHT, new byte[] { 0 } },
                { EslInfoIds.ACTIVE_POLL_INTERVALS, Station.U16(poll).Concat(Station.U16(10)).ToArray() },
                { EslInfoIds.WHITE_LIST_LAN_ID, Station.U16(0) },
                { EslInfoIds.TEMPERATURE_RANGE, new byte[] { 18, 24, 21 } },
                { EslInfoIds.POWER_SAVING_MODE, new byte[] { 1 } },
            };
        }

        internal int StoredBytes { get { lock (this) return images.Values.Sum(f => f.Values.Sum(b => b.Length)); } }

        private void Send(EslCmdId id, params byte[] data)
        {
            session.Send(new EslCmd(Mac, id, data));
        }

        private byte[] Info(IEnumerable<EslInfoIds> ids)
        {
            return ids.Where(info.ContainsKey).SelectMany(id => new[] { (byte)id, (byte)info[id].Length }.Concat(info[id])).ToArray();
        }

        internal void Associate()
        {
            lock (this)
            {
                Associated = true;
                Send(EslCmdId.ASSOCIATE, Info(info.Keys));
            }
        }

        /// <summary>
        /// One poll interval: a label that is not joined associates, the others poll, send their
        /// info every ReportRatio polls and take the next step of a firmware update.
        /// </summary>
        internal void Tick()
        {
            lock (this)
            {
                if (Deactivated)
                    return;
                if (!Associated)
                {
                    Associate();
                    return;
                }
                Send(EslCmdId.POLL, (byte)random.Next(180, 230));
                if (++polls % ReportRatio == 0)
                    Send(EslCmdId.INFO, Info(info.Keys));
                if (firmwareProgress >= 0)
                {
                    firmwareProgress += 50;
                    if (firmwareProgress < 100)
                        Send(EslCmdId.FIRMWARE_UPDATE_DATA, (byte)firmwareProgress);
                    else
                    {
                        firmwareProgress = -1;
                        version = firmwareVersion;
                        info[EslInfoIds.ESL_VERSION] = Encoding.ASCII.GetBytes(version);
                        Console.WriteLine("label {0}: firmware {1} running", Mac, firmwareVersion);
                        Send(EslCmdId.FIRMWARE_UPDATE_DONE, info[EslInfoIds.ESL_VERSION]);
                    }
                }
            }
        }

        internal void Restart()
        {
            lock (this)
            {
                Associated = false;
                images.Clear();
                reserved.Clear();
                firmwareProgress = -1;
            }
        }

        internal void Purge()
        {
            lock (this)
                firmwareProgress = -1;
        }

        internal void Reactivate()
        {
            lock (this)
            {
                Deactivated = false;
                Send(EslCmdId.REACTIVATE_EVENT);
            }
        }

        /// <summary>
        /// A label command; the answer carries its id.
        /// </summary>
        internal void Handle(EslCmd cmd)
        {
            byte[] d = cmd.Data ?? new byte[0];
            lock (this)
            {
                switch (cmd.CmdId)
                {
                    case EslCmdId.IMAGE_UPDATE_REQ:
                        // [frame count u16][image id] -> [memory shortage u32][memory left u32]
                        int need = 2 + (d[0] << 8 | d[1]), left = Station.MemoryUnits - session.Reserved;
                        int shortage = need > left ? need - left : 0;
                        if (shortage == 0 && !reserved.ContainsKey(d[2]))
                        {
                            reserved[d[2]] = need;
                            session.Reserved += need;
                        }
                        Send(cmd.CmdId, Station.U32(shortage).Concat(Station.U32(left)).ToArray());
                        break;
                    case EslCmdId.IMAGE_DATA:
                        // [image id][frame nr u16][content]; a label that loses frames misses the
                        // first copy of frames 1 and 2 of each image.
                        ushort nr = (ushort)(d[1] << 8 | d[2]);
                        if (losesFrames && (nr == 1 || nr == 2) && lost.Add(d[0] << 16 | nr))
                            break;
                        if (!images.ContainsKey(d[0]))
                            images[d[0]] = new SortedDictionary<ushort, byte[]>();
                        images[d[0]][nr] = d.Skip(3).ToArray();
                        break;
                    case EslCmdId.VERIFY_IMAGE:
                    case EslCmdId.VERIFY_N_REFRESH:
                        Verify(cmd.CmdId, d[0] << 8 | d[1], d[2]);
                        break;
                    case EslCmdId.IMAGE_CLEAR:
                        if (d.Length == 0)
                            images.Clear();
                        else if (d.Length == 1)
                            images.Remove(d[0]);
                        Send(cmd.CmdId, 0);
                        break;
                    case EslCmdId.RESET:
                        // [type][scans]
                        Send(cmd.CmdId, d[0]);
                        switch ((EslResetType)d[0])
                        {
                            case EslResetType.DEACTIVATE:
                                Deactivated = true;
                                Associated = false;
                                break;
                            case EslResetType.SETTINGS:
                            case EslResetType.FACTORY_DEFAULT:
                                byte[] imageId = info[EslInfoIds.IMAGE_ID];
                                info = Defaults();
                                if ((EslResetType)d[0] == EslResetType.SETTINGS)
                                    info[EslInfoIds.IMAGE_ID] = imageId;
                                break;
                            case EslResetType.DEFAULT_IMAGE:
                                info[EslInfoIds.IMAGE_ID] = Station.U16(0);
                                break;
                            default:
                                ushort boots = (ushort)(info[EslInfoIds.BOOT_COUNTER][0] << 8 | info[EslInfoIds.BOOT_COUNTER][1]);
                                info[EslInfoIds.BOOT_COUNTER] = Station.U16((ushort)(boots + 1));
                                Associated = false;
                                break;
                        }
                        break;
                    case EslCmdId.INFO:
                        // [id][length][value] sets a value, [id][0] asks for one, [] for all.
                        List<EslInfoIds> asked = new List<EslInfoIds>();
                        for (int i = 0; i + 2 <= d.Length && i + 2 + d[i + 1] <= d.Length; i += 2 + d[i + 1])
                        {
                            if (d[i + 1] == 0)
                                asked.Add((EslInfoIds)d[i]);
                            else
                                info[(EslInfoIds)d[i]] = d.Skip(i + 2).Take(d[i + 1]).ToArray();
                        }
                        Send(cmd.CmdId, Info(asked.Count > 0 ? asked : info.Keys.ToList()));
                        break;
                    case EslCmdId.ACTIVE_POLL_INTERVAL:
                        // [slow u16][fast u16][firmware update]
                        info[EslInfoIds.ACTIVE_POLL_INTERVALS] = d.Take(4).ToArray();
                        Send(cmd.CmdId, info[EslInfoIds.ACTIVE_POLL_INTERVALS]);
                        break;
                    case EslCmdId.RF_TEST:
                        // [channel][time u16][mode].. -> [mode][channel][link quality]
                        Send(cmd.CmdId, d[3], d[0], (byte)random.Next(150, 230));
                        break;
                    case EslCmdId.ADDR_CHANGE:
                        Send(cmd.CmdId, d);
                        Console.WriteLine("label {0}: now {1}", Mac, new MAC_Address(d, 0));
                        Mac = new MAC_Address(d, 0);
                        Associated = false;
                        break;
                    case EslCmdId.ASSOCIATE:
                        // [channel][PAN u16][LAN u16]: it stays only when that is this station.
                        Associated = false;
                        Deactivated = d.Length >= 3 && (d[0] != station.Channel || (d[1] << 8 | d[2]) != station.PanId);
                        break;
                    case EslCmdId.FIRMWARE_UPDATE_REQ:
                        // [version]: the station sends the firmware it holds, over a few polls.
                        firmwareVersion = Encoding.ASCII.GetString(d);
                        if (station.LabelFirmware == firmwareVersion)
                            firmwareProgress = 0;
                        else
                            Send(EslCmdId.ERROR_REPORT, (byte)EslCmdError.SOFTWARE_UPDATE_ERROR);
                        break;
                    case EslCmdId.PURGE_CMD:
                        firmwareProgress = -1;
                        Send(cmd.CmdId, 0);
                        break;
                    case EslCmdId.INPUT_EVENT:
                        break;
                    default:
                        Send(cmd.CmdId, 0);
                        break;
                }
            }
        }

        /// <summary>
        /// [image id] while checking, then [image id][NONE] or [image id][IMAGE_MISSING_FRAME_ERROR]
        /// followed by the missing frame numbers (u16).
        /// </summary>
        private void Verify(EslCmdId id, int count, byte imageId)
        {
            Send(id, imageId);
            images.TryGetValue(imageId, out SortedDictionary<ushort, byte[]> frames);
            List<int> missing = Enumerable.Range(0, count).Where(n => frames == null || !frames.ContainsKey((ushort)n)).Take(48).ToList();
            if (missing.Count > 0)
            {
                Console.WriteLine("label {0}: image {1} misses frames {2}", Mac, imageId, string.Join(",", missing));
                Send(id, new byte[] { imageId, (byte)EslCmdError.IMAGE_MISSING_FRAME_ERROR }.Concat(missing.SelectMany(n => Station.U16((ushort)n))).ToArray());
                return;
            }
            byte[] header = frames[0];
            Console.WriteLine("label {0}: image {1} complete, {2} frames, format {3}, {4}x{5} at {6},{7}{8}", Mac, imageId, count,
                              (EslImageFormat)header[0], header[5] << 8 | header[6], header[7] << 8 | header[8], header[1] << 8 | header[2], header[3] << 8 | header[4],
                              id == EslCmdId.VERIFY_N_REFRESH ? ", shown" : "");
            info[EslInfoIds.IMAGE_ID] = Station.U16(imageId);
            if (reserved.TryGetValue(imageId, out int units))
            {
                session.Reserved -= units;
                reserved.Remove(imageId);
            }
            lost.RemoveWhere(k => k >> 16 == imageId);
            Send(id, imageId, (byte)EslCmdError.NONE);
        }
    }
}
