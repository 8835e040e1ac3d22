using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace Mivanix.EslControl
{
    /// <summary>
    /// A label reached over the radio of an EbsBaseStation. Its commands go out through the
    /// station's transmit queue, and the frames it sends back come in through ProcessEslCommand.
    /// Numbers in payloads are big-endian, like the station commands.
    /// </summary>
    internal class RfEslLabel : EslLabel
    {
        /// <summary>
        /// The images queued for the label and the one being sent.
        /// </summary>
        internal class ImageQueue
        {
            private readonly List<EslImage> queue = new List<EslImage>();

            internal EslImage ActiveImage { get; set; }

            /// <summary>
            /// Id of the image queued last; only that one refreshes the display.
            /// </summary>
            internal byte LastImageId { get; private set; }

            internal bool HasPending { get { lock (queue) return queue.Count > 0; } }

            /// <summary>
            /// The image sent next.
            /// </summary>
            internal EslImage Next { get { lock (queue) return queue.Count > 0 ? queue[0] : null; } }

            /// <summary>
            /// Frames of the image sent next, or of the one being sent.
            /// </summary>
            internal int PacketCount { get => (Next ?? ActiveImage)?.ImagePacketList?.Count ?? 0; }

            /// <summary>
            /// Queues the image in place of a queued one with the same id.
            /// </summary>
            internal void Add(EslImage image)
            {
                lock (queue)
                {
                    queue.RemoveAll(i => i.ImageId == image.ImageId);
                    queue.Add(image);
                    LastImageId = image.ImageId;
                }
            }

            /// <summary>
            /// Takes the next image off the queue and makes it the active one.
            /// </summary>
            internal EslImage Activate()
            {
                lock (queue)
                {
                    if (queue.Count == 0)
                        return null;
                    ActiveImage = queue[0];
                    queue.RemoveAt(0);
                    return ActiveImage;
                }
            }

            internal void Remove(byte ImageId)
            {
                lock (queue)
                {
                    queue.RemoveAll(i => i.ImageId == ImageId);
                    if (ActiveImage?.ImageId == ImageId)
                        ActiveImage = null;
                }
            }

            internal void Clear()
            {
                lock (queue)
                {
                    queue.Clear();
                    ActiveImage = null;
                }
            }
        }

        /// <summary>
        /// The label's settings by info id: the values it last reported, and those set here that
        /// ApplySettings has not sent yet. A value is a big-endian number or, for versions, ASCII.
        /// </summary>
        internal class LabelSettings
        {
            internal readonly Dictionary<EslInfoIds, byte[]> Reported = new Dictionary<EslInfoIds, byte[]>();
            internal readonly Dictionary<EslInfoIds, byte[]> Pending = new Dictionary<EslInfoIds, byte[]>();

            internal byte[] Value(EslInfoIds id)
            {
                lock (this)
                {
                    if (Pending.TryGetValue(id, out byte[] v) || Reported.TryGetValue(id, out v))
                        return v;
                    return null;
                }
            }

            internal ulong? Number(EslInfoIds id)
            {
                byte[] v = Value(id);
                if (v == null || v.Length == 0)
                    return null;
                return BigEndian(v);
            }

            internal string Text(EslInfoIds id)
            {
                byte[] v = Value(id);
                return v == null ? null : Encoding.ASCII.GetString(v);
            }

            /// <summary>
            /// Stages a value of size bytes; null values are ignored.
            /// </summary>
            internal void Set(EslInfoIds id, long? value, int size)
            {
                if (value == null)
                    return;
                byte[] v = new byte[size];
                for (int i = 0; i < size; i++)
                    v[i] = (byte)(value.Value >> (8 * (size - 1 - i)));
                lock (this)
                    Pending[id] = v;
            }

            internal ushort? PollInterval { get => (ushort?)Number(EslInfoIds.POLLING_INTERVAL); }

            /// <summary>
            /// ACTIVE_POLL_INTERVALS holds the slow interval in s, then the fast one in 100 ms.
            /// </summary>
            internal ushort ActivePollInterval { get => (ushort)((Number(EslInfoIds.ACTIVE_POLL_INTERVALS) >> 16) ?? PollInterval ?? 0); }

            internal ushort ActiveFastPollInterval { get => (ushort)(Number(EslInfoIds.ACTIVE_POLL_INTERVALS) ?? 0); }
        }

        private readonly EbsBaseStation station;
        private readonly MAC_Address mac;
        private bool associated = false;
        private Bitmap currentImage = null;

        internal RfEslLabel(EbsBaseStation station, MAC_Address mac)
        {
            this.station = station;
            this.mac = mac;
        }

        #region Station side
        internal ulong MAC64 { get => mac.Int64; }
        internal EslCmdFlag WaitResponse { get; set; } = EslCmdFlag.None;
        internal int PollsReceived { get; set; } = 0;
        internal ImageQueue Images { get; } = new ImageQueue();
        internal LabelSettings Settings { get; } = new LabelSettings();
        internal bool IsFirmwareBusy { get => (WaitResponse & EslCmdFlag.FirmwareUpdateRequest) != 0; }
        internal bool IsBootLoader { get; private set; } = false;
        internal bool DoRefresh { get; private set; } = false;
        public bool IsFirmwareDirty { get; internal set; } = false;
        public bool HasInfo { get; internal set; } = false;

        /// <summary>
        /// Handles a frame from the label. Frames that answer a command carry its id.
        /// </summary>
        internal void ProcessEslCommand(EslCmd cmd, EbsBaseStation bs)
        {
            byte[] data = cmd.Data ?? new byte[0];

            // A label that is not known yet and polls has joined the station before this driver.
            if (!associated && cmd.CmdId != EslCmdId.ASSOCIATE && cmd.CmdId != EslCmdId.REACTIVATE_EVENT)
            {
                associated = true;
                bs.OnAssociateEvent(this);
            }

            switch (cmd.CmdId)
            {
                case EslCmdId.POLL:
                    // POLL: [link quality at the station], optional.
                    LastPoll = DateTime.Now;
                    if (data.Length > 0)
                        lqi = data[0];
                    if (bs.CurrentDynamicPollIntervals)
                        bs.UpdatePollInterval(this, IsFirmwareBusy);
                    bs.OnPollEvent(this);
                    break;
                case EslCmdId.ASSOCIATE:
                    associated = true;
                    ReadInfo(data);
                    bs.OnAssociateEvent(this);
                    break;
                case EslCmdId.INFO:
                    ReadInfo(data);
                    Status = EslStatus.INFO_RECEIVED;
                    if ((WaitResponse & (EslCmdFlag.RequestSetting | EslCmdFlag.UpdateLanId)) != 0)
                    {
                        WaitResponse &= ~(EslCmdFlag.RequestSetting | EslCmdFlag.UpdateLanId);
                        bs.OnCommandCompleteEvent(this, cmd.CmdId, data);
                    }
                    break;
                case EslCmdId.INPUT_EVENT:
                    bs.OnInputEvent(this, data);
                    break;
                case EslCmdId.INPUT_EVENT_ENCRYPTED:
                    bs.OnEncryptedInputEvent(this, data);
                    break;
                case EslCmdId.REACTIVATE_EVENT:
                    bs.OnReactivateEvent(this);
                    break;
                case EslCmdId.IMAGE_UPDATE_REQ:
                    // IMAGE_UPDATE_REQ answer: [memory shortage u32][memory left u32].
                    WaitResponse &= ~EslCmdFlag.UpdateRequest;
                    bs.OnImageUpdateRequestEvent(this, data);
                    break;
                case EslCmdId.VERIFY_IMAGE:
                case EslCmdId.VERIFY_N_REFRESH:
                    ImageVerified(data, bs);
                    break;
                case EslCmdId.RF_TEST:
                    WaitResponse &= ~EslCmdFlag.RfTransmitTest;
                    bs.OnRfTestCommand(this, data);
                    break;
                case EslCmdId.ADDR_CHANGE:
                    // The label comes back under its new address.
                    WaitResponse &= ~EslCmdFlag.RequestAddrChange;
                    Status = EslStatus.ADDRESS_CHANGED;
                    bs.OnCommandCompleteEvent(this, cmd.CmdId, data);
                    bs.OnDisassociateEvent(this);
                    break;
                case EslCmdId.FIRMWARE_UPDATE_DATA:
                    // FIRMWARE_UPDATE_DATA: [percent received]; the label polls fast meanwhile.
                    Status = EslStatus.FIRMWARE_UPDATE_STARTED;
                    bs.UpdatePollInterval(this, true);
                    break;
                case EslCmdId.FIRMWARE_UPDATE_DONE:
                    // FIRMWARE_UPDATE_DONE: [new version, ASCII].
                    if (data.Length > 0)
                        Version = Encoding.ASCII.GetString(data);
                    WaitResponse &= ~EslCmdFlag.FirmwareUpdateRequest;
                    bs.OnEslFirmwareUpdateCompleteEvent(this);
                    break;
                case EslCmdId.ERROR_REPORT:
                    ErrorReported(data, bs);
                    break;
                case EslCmdId.RESET when (WaitResponse & EslCmdFlag.DisAssosiate) != 0:
                    WaitResponse &= ~(EslCmdFlag.Reset | EslCmdFlag.DisAssosiate);
                    bs.OnDisassociateEvent(this);
                    break;
                default:
                    // Any other frame answers the command of the same id.
                    WaitResponse &= ~AnswerFlag(cmd.CmdId);
                    if (cmd.CmdId == EslCmdId.ACTIVE_POLL_INTERVAL && data.Length >= 4)
                    {
                        lock (Settings)
                            Settings.Reported[EslInfoIds.ACTIVE_POLL_INTERVALS] = data.Take(4).ToArray();
                    }
                    bs.OnCommandCompleteEvent(this, cmd.CmdId, data);
                    break;
            }
        }

        /// <summary>
        /// The wait flags that a command's answer clears.
        /// </summary>
        internal static EslCmdFlag AnswerFlag(EslCmdId CmdId)
        {
            switch (CmdId)
            {
                case EslCmdId.INFO: return EslCmdFlag.RequestSetting | EslCmdFlag.UpdateLanId;
                case EslCmdId.RESET: return EslCmdFlag.Reset | EslCmdFlag.DisAssosiate;
                case EslCmdId.ADDR_CHANGE: return EslCmdFlag.RequestAddrChange;
                case EslCmdId.ACTIVE_POLL_INTERVAL: return EslCmdFlag.ActivePollUpdate;
                case EslCmdId.IMAGE_CLEAR: return EslCmdFlag.ClearImage;
                case EslCmdId.IMAGE_REFRESH: return EslCmdFlag.ImageRefresh;
                case EslCmdId.STORE_IMAGE: return EslCmdFlag.StoreImage;
                case EslCmdId.LED_CONTROL_CMD: return EslCmdFlag.SetLED;
                case EslCmdId.BACK_LIGHT: return EslCmdFlag.ImageSetBackLight;
                default: return EslCmdFlag.None;
            }
        }

        /// <summary>
        /// ERROR_REPORT: [error][details]. A timeout without details means the label stopped
        /// polling; with a command id it means that command was not delivered.
        /// </summary>
        private void ErrorReported(byte[] data, EbsBaseStation bs)
        {
            EslCmdError error = data.Length > 0 ? (EslCmdError)data[0] : EslCmdError.UNKNOWN;
            byte[] details = data.Skip(1).ToArray();
            if (error == EslCmdError.TIMEOUT_ERROR && details.Length == 0)
            {
                bs.OnPollTimeOut(this);
                bs.OnDisassociateEvent(this);
            }
            else if (error == EslCmdError.TIMEOUT_ERROR)
            {
                WaitResponse &= ~AnswerFlag((EslCmdId)details[0]);
                bs.OnCommandTimeout(this);
            }
            else if (error == EslCmdError.SOFTWARE_UPDATE_ERROR && IsFirmwareBusy)
            {
                WaitResponse &= ~EslCmdFlag.FirmwareUpdateRequest;
                bs.OnEslFirmwareUpdateError(this, error);
            }
            else
                bs.OnEslErrorReport(this, error, details);
        }

        /// <summary>
        /// VERIFY answer: [image id] while the label checks the image, then [image id][result]
        /// with NONE for a complete image, or an error followed by the missing frame numbers (u16).
        /// </summary>
        private void ImageVerified(byte[] data, EbsBaseStation bs)
        {
            if (data.Length == 0)
                return;
            EslImage image = Images.ActiveImage;
            if (image == null || image.ImageId != data[0])
                return;
            if (data.Length == 1)
            {
                bs.OnImageVerifyingEvent(this, data);
                return;
            }

            EslCmdError result = (EslCmdError)data[1];
            if (result == EslCmdError.NONE)
            {
                Images.ActiveImage = null;
                image.IsReleased = true;
                image.IsQueued = false;
                ImageId = image.ImageId;
                LastImage = DateTime.Now;
                currentImage = image.ImgBitmap ?? LoadBitmap(image.ImagePath) ?? currentImage;
                WaitResponse &= ~EslCmdFlag.ImageUpdateBusy;
                bs.OnImageUpdateEvent(this, true);
            }
            else if (result == EslCmdError.IMAGE_MISSING_FRAME_ERROR)
                bs.OnImageVerifyError(this, image.ImageId, result, data.Skip(2).ToArray());
            else
                bs.OnImageUpdateError(this, result, new byte[] { (byte)result, image.ImageId });
        }

        /// <summary>
        /// INFO and ASSOCIATE payload: [info id][length][value] for each value.
        /// </summary>
        internal static IEnumerable<KeyValuePair<EslInfoIds, byte[]>> InfoEntries(byte[] data)
        {
            for (int i = 0; i + 2 <= data.Length && i + 2 + data[i + 1] <= data.Length; i += 2 + data[i + 1])
                yield return new KeyValuePair<EslInfoIds, byte[]>((EslInfoIds)data[i], data.Skip(i + 2).Take(data[i + 1]).ToArray());
        }

        /// <summary>
        /// A big-endian number; 0 for no bytes.
        /// </summary>
        internal static ulong BigEndian(byte[] value)
        {
            ulong n = 0;
            foreach (byte b in value)
                n = (n << 8) | b;
            return n;
        }

        private void ReadInfo(byte[] data)
        {
            List<KeyValuePair<EslInfoIds, byte[]>> entries = InfoEntries(data).ToList();
            if (entries.Count == 0)
                return;
            lock (Settings)
            {
                foreach (KeyValuePair<EslInfoIds, byte[]> e in entries)
                {
                    Settings.Reported[e.Key] = e.Value;
                    Settings.Pending.Remove(e.Key);
                }
            }

            if (Settings.Reported.ContainsKey(EslInfoIds.DISPLAY_VARIANT))
                Variant = (EslVariant)Settings.Number(EslInfoIds.DISPLAY_VARIANT);
            // A label without valid firmware reports its boot loader's version instead.
            if (Settings.Reported.ContainsKey(EslInfoIds.ESL_VERSION))
            {
                Version = Settings.Text(EslInfoIds.ESL_VERSION);
                IsBootLoader = false;
            }
            else if (Settings.Reported.ContainsKey(EslInfoIds.BOOTLOADER_VERSION))
            {
                Version = Settings.Text(EslInfoIds.BOOTLOADER_VERSION);
                IsBootLoader = true;
            }
            if (Settings.Number(EslInfoIds.RX_LQI) != null)
                lqi_rx = (int)Settings.Number(EslInfoIds.RX_LQI);
            if (Settings.Number(EslInfoIds.IMAGE_ID) != null)
                ImageId = (ushort)Settings.Number(EslInfoIds.IMAGE_ID);
            HasInfo = true;
            LastInfo = DateTime.Now;
        }

        private void Send(EslCmdId CmdId, byte[] data, EslCmdFlag flag)
        {
            WaitResponse |= flag;
            station.EnqueueCmd(new EslCmd(mac, CmdId, data));
        }

        /// <summary>
        /// IMAGE_UPDATE_REQ to the station: [frame count u16][image id]; it answers with its memory.
        /// </summary>
        internal void RequestImageUpdate()
        {
            int i = 0;
            byte[] data = new byte[3];
            BinArray.WriteUInt16(data, (ushort)Images.PacketCount, ref i);
            BinArray.WriteByte(data, Images.Next?.ImageId ?? 0, ref i);
            Send(EslCmdId.IMAGE_UPDATE_REQ, data, EslCmdFlag.UpdateRequest);
        }

        /// <summary>
        /// Sends every frame of the next queued image, then asks the label to verify it.
        /// </summary>
        internal void SendAllImageData(bool refresh)
        {
            EslImage image = Images.Activate();
            if (image == null)
                return;
            image.IsPending = false;
            PollsReceived = 0;
            WaitResponse |= EslCmdFlag.SendImage;
            foreach (KeyValuePair<ulong, Cmd> frame in image.ImagePacketList.OrderBy(f => f.Key))
                station.EnqueueCmd((EslCmd)frame.Value);
            RequestImageAction((ushort)image.ImagePacketList.Count, image.ImageId,
                (image.ImageId == Images.LastImageId && refresh) ? EslCmdId.VERIFY_N_REFRESH : EslCmdId.VERIFY_IMAGE,
                image.LedOptions, image.LedPeriod, image.LedDutyCycle);
        }

        /// <summary>
        /// Sends the frames the label missed again; the next poll asks for another verify.
        /// </summary>
        internal bool ResendImageData(byte ImageId, byte[] frames)
        {
            EslImage image = Images.ActiveImage;
            if (image == null || image.ImageId != ImageId || frames.Length < 2)
                return false;
            List<Cmd> resend = new List<Cmd>();
            for (int i = 0; i + 1 < frames.Length; i += 2)
            {
                if (!image.ImagePacketList.TryGetValue((ulong)(frames[i] << 8 | frames[i + 1]), out Cmd frame))
                    return false;
                resend.Add(frame);
            }
            foreach (Cmd frame in resend)
                station.EnqueueCmd((EslCmd)frame);
            WaitResponse |= EslCmdFlag.VerifyImage;
            return true;
        }

        /// <summary>
        /// Image command: [frame count u16][image id][LED options][LED period u16][LED duty cycle].
        /// </summary>
        internal void RequestImageAction(ushort PacketCount, byte ImageId, EslCmdId CmdId, EslLedOptionType? LedOptions, ushort LedPeriod, byte LedDutyCycle)
        {
            int i = 0;
            byte[] data = new byte[7];
            BinArray.WriteUInt16(data, PacketCount, ref i);
            BinArray.WriteByte(data, ImageId, ref i);
            BinArray.WriteByte(data, (byte)(LedOptions ?? EslLedOptionType.OFF), ref i);
            BinArray.WriteUInt16(data, LedPeriod, ref i);
            BinArray.WriteByte(data, LedDutyCycle, ref i);
            EslCmdFlag flag = AnswerFlag(CmdId);
            Send(CmdId, data, flag == EslCmdFlag.None ? EslCmdFlag.SendImage : flag);
        }

        /// <summary>
        /// ACTIVE_POLL_INTERVAL: [slow interval s u16][fast interval 100 ms u16][firmware update 0/1].
        /// </summary>
        internal void SetActivePollIntervals(uint DesiredPollInterval, uint DesiredFastPollIntervalMs, bool BusyUpdating)
        {
            int i = 0;
            byte[] data = new byte[5];
            BinArray.WriteUInt16(data, (ushort)DesiredPollInterval, ref i);
            BinArray.WriteUInt16(data, (ushort)((DesiredFastPollIntervalMs + 99) / 100), ref i);
            BinArray.WriteByte(data, (byte)(BusyUpdating ? 1 : 0), ref i);
            Send(EslCmdId.ACTIVE_POLL_INTERVAL, data, EslCmdFlag.ActivePollUpdate);
        }

        internal void Dequeue(byte ImageId)
        {
            Images.Remove(ImageId);
        }

        /// <summary>
        /// Forgets the work of one kind that waits for the label.
        /// </summary>
        public void Purge(EslCmdType CmdType)
        {
            WaitResponse &= ~PurgeFlags(CmdType);
            if (CmdType == EslCmdType.IMAGE_CMDS)
                Images.Clear();
            else if (CmdType == EslCmdType.SETTINGS_CMDS)
            {
                lock (Settings)
                    Settings.Pending.Clear();
            }
            else if (CmdType == EslCmdType.FIRMWARE_UPDATA_CMDS)
                IsFirmwareDirty = false;
        }

        /// <summary>
        /// The wait flags of one kind of command.
        /// </summary>
        internal static EslCmdFlag PurgeFlags(EslCmdType CmdType)
        {
            switch (CmdType)
            {
                case EslCmdType.IMAGE_CMDS: return EslCmdFlag.ImageUpdateBusy;
                case EslCmdType.SETTINGS_CMDS:
                    return EslCmdFlag.RequestSetting | EslCmdFlag.SetLED | EslCmdFlag.ImageSetBackLight | EslCmdFlag.ActivePollUpdate
                           | EslCmdFlag.UpdateLanId | EslCmdFlag.RfTransmitTest;
                case EslCmdType.FIRMWARE_UPDATA_CMDS: return EslCmdFlag.FirmwareUpdateRequest;
                case EslCmdType.RESET_CMDS: return EslCmdFlag.Reset;
                case EslCmdType.UNBIND_CMDS: return EslCmdFlag.DisAssosiate | EslCmdFlag.RequestAddrChange;
                default: return EslCmdFlag.None;
            }
        }

        /// <summary>
        /// FIRMWARE_UPDATE_REQ: [version of the firmware the station holds, ASCII].
        /// </summary>
        public bool RequestFirmwareUpdate()
        {
            if (IsFirmwareBusy || !station.HasFirmwareLoaded)
                return false;
            Send(EslCmdId.FIRMWARE_UPDATE_REQ, Encoding.ASCII.GetBytes(station.FirmwareLoaded), EslCmdFlag.FirmwareUpdateRequest);
            return true;
        }
        #endregion

        #region Images
        /// <summary>
        /// Builds the image's IMAGE_DATA frames, [image id][frame nr u16][content] each; frame 0
        /// holds [format][x u16][y u16][width u16][height u16][display options], the others the data.
        /// </summary>
        public void AddImage(EslImage image)
        {
            image.ImagePacketList = new Dictionary<ulong, Cmd>();
            byte[] content = ImageContent(image);
            if (content != null)
            {
                int i = 0;
                byte[] header = new byte[10];
                BinArray.WriteByte(header, (byte)image.ImageFormat, ref i);
                BinArray.WriteUInt16(header, (ushort)image.X, ref i);
                BinArray.WriteUInt16(header, (ushort)image.Y, ref i);
                BinArray.WriteUInt16(header, (ushort)image.Width, ref i);
                BinArray.WriteUInt16(header, (ushort)image.Height, ref i);
                BinArray.WriteByte(header, (byte)image.DisplayOptions, ref i);
                AddFrame(image, header, 0, header.Length);

                int size = new EslCmd(Encrypted).MaxPacketSize - 3;
                for (int offset = 0; offset < content.Length; offset += size)
                    AddFrame(image, content, offset, Math.Min(size, content.Length - offset));
            }
            image.IsPending = true;
            image.IsQueued = true;
            Images.Add(image);
        }

        private void AddFrame(EslImage image, byte[] content, int offset, int length)
        {
            ushort nr = (ushort)image.ImagePacketList.Count;
            int i = 0;
            byte[] data = new byte[3 + length];
            BinArray.WriteByte(data, image.ImageId, ref i);
            BinArray.WriteUInt16(data, nr, ref i);
            Array.Copy(content, offset, data, i, length);
            image.ImagePacketList.Add(nr, new EslCmd(mac, EslCmdId.IMAGE_DATA, data));
        }

        /// <summary>
        /// The raw formats are rows of 1 bit a pixel, the first pixel in the top bit, set for black
        /// (or, in the red layer, for red); the RLE formats pack those bytes as [count][byte] runs.
        /// Files are sent as they are, or as the bitmap saved in that format.
        /// </summary>
        private byte[] ImageContent(EslImage image)
        {
            try
            {
                switch (image.ImageFormat)
                {
                    case EslImageFormat.MONO_RAW:
                    case EslImageFormat.MONO_RLE:
                    case EslImageFormat.MONO_RAW_RED:
                    case EslImageFormat.MONO_RLE_RED:
                        Bitmap bmp = image.ImgBitmap ?? LoadBitmap(image.ImagePath);
                        if (bmp == null)
                            return null;
                        if (image.Width <= 0) image.Width = bmp.Width;
                        if (image.Height <= 0) image.Height = bmp.Height;
                        bool red = image.ImageFormat == EslImageFormat.MONO_RAW_RED || image.ImageFormat == EslImageFormat.MONO_RLE_RED;
                        int stride = (image.Width + 7) / 8;
                        byte[] bits = new byte[stride * image.Height];
                        for (int y = 0; y < image.Height && y < bmp.Height; y++)
                            for (int x = 0; x < image.Width && x < bmp.Width; x++)
                            {
                                Color c = bmp.GetPixel(x, y);
                                bool isRed = c.R >= 128 && c.G < 128 && c.B < 128;
                                if (red ? isRed : !isRed && c.GetBrightness() < 0.5f)
                                    bits[y * stride + x / 8] |= (byte)(0x80 >> (x % 8));
                            }
                        if (image.ImgBitmap == null)
                            bmp.Dispose();
                        if (image.ImageFormat == EslImageFormat.MONO_RAW || image.ImageFormat == EslImageFormat.MONO_RAW_RED)
                            return bits;
                        List<byte> rle = new List<byte>();
                        for (int i = 0; i < bits.Length;)
                        {
                            int run = 1;
                            while (i + run < bits.Length && run < 255 && bits[i + run] == bits[i])
                                run++;
                            rle.Add((byte)run);
                            rle.Add(bits[i]);
                            i += run;
                        }
                        return rle.ToArray();
                    default:
                        if (image.ImagePath != null)
                            return File.ReadAllBytes(image.ImagePath);
                        if (image.ImgBitmap == null)
                            return null;
                        ImageFormat format = image.ImageFormat == EslImageFormat.JPEG_FILE ? ImageFormat.Jpeg
                                           : image.ImageFormat == EslImageFormat.GIF_FILE ? ImageFormat.Gif
                                           : image.ImageFormat == EslImageFormat.MONO_TIFF ? ImageFormat.Tiff : ImageFormat.Png;
                        using (MemoryStream ms = new MemoryStream())
                        {
                            image.ImgBitmap.Save(ms, format);
                            return ms.ToArray();
                        }
                }
            }
            catch (Exception ex)
            {
                EslNetworkController.LogException(this, "AddImage: " + ex.Message);
                return null;
            }
        }

        private static Bitmap LoadBitmap(string path)
        {
            try
            {
                if (path == null || !File.Exists(path))
                    return null;
                using (Bitmap b = new Bitmap(path))
                    return new Bitmap(b);
            }
            catch
            {
                return null;
            }
        }

        public Bitmap CurrentImage()
        {
            return currentImage;
        }

        public bool StartImageUpdate(bool DoRefresh)
        {
            this.DoRefresh = DoRefresh;
            if (!Images.HasPending)
                return false;
            station.ImageUpdateRequest(this, DoRefresh);
            return true;
        }

        /// <summary>
        /// IMAGE_CLEAR: [] clears every image of the label, [image id] one.
        /// </summary>
        public void RemoveImage()
        {
            Images.Clear();
            Send(EslCmdId.IMAGE_CLEAR, new byte[0], EslCmdFlag.ClearImage);
        }

        public void RemoveImage(byte ImageId)
        {
            Images.Remove(ImageId);
            Send(EslCmdId.IMAGE_CLEAR, new byte[] { ImageId }, EslCmdFlag.ClearImage);
        }

        public void RequestErase(Color color, Rectangle rec, byte ImageId)
        {
            Send(EslCmdId.IMAGE_CLEAR, EraseData(color, rec, ImageId), EslCmdFlag.ClearImage);
        }

        public void RequestImageRefresh()
        {
            Send(EslCmdId.IMAGE_REFRESH, new byte[0], EslCmdFlag.ImageRefresh);
        }

        public void RequestSynchronizedImageUpdate(byte ImageId, byte SeqNr, ushort SyncTime)
        {
            Syncronized = true;
            Send(EslCmdId.SYNC_REQUEST_CMD, SyncData(ImageId, SeqNr, SyncTime), EslCmdFlag.None);
        }

        /// <summary>
        /// IMAGE_SECTION_CMD: [section id][count][x u16][y u16][width u16][height u16] each;
        /// 1 when the sections don't fit one frame, else 0.
        /// </summary>
        public byte ImageSectionUpdate(byte SectionID, List<Rectangle> Sections)
        {
            List<byte> data = new List<byte> { SectionID, (byte)Sections.Count };
            foreach (Rectangle r in Sections)
                data.AddRange(Words(r.X, r.Y, r.Width, r.Height));
            return SendIfFits(EslCmdId.IMAGE_SECTION_CMD, data.ToArray(), EslCmdFlag.None);
        }

        /// <summary>
        /// A waveform file goes to the label the way an image file does, as image 0xFF.
        /// </summary>
        public FirmwareUpdateState UpdateWaveForm(string FileName)
        {
            if (!File.Exists(FileName))
                return FirmwareUpdateState.FilewareFileNotValid;
            AddImage(new EslImage { ImagePath = FileName, ImageFormat = EslImageFormat.WAVEFORM_FILE, ImageId = 0xFF });
            return FirmwareUpdateState.FirmwareFileValid;
        }
        #endregion

        #region Commands
        public void Associate(byte Channel, ushort PanId, ushort LanId)
        {
            Send(EslCmdId.ASSOCIATE, AssociateData(Channel, PanId, LanId), EslCmdFlag.None);
        }

        public void Disassociate()
        {
            Disassociate(0);
        }

        /// <summary>
        /// RESET: [reset type], and for DEACTIVATE [scans before the label looks for a station].
        /// </summary>
        public void Disassociate(byte NrOfScans)
        {
            Send(EslCmdId.RESET, new byte[] { (byte)EslResetType.DEACTIVATE, NrOfScans }, EslCmdFlag.Reset | EslCmdFlag.DisAssosiate);
        }

        public void RequestReset(EslResetType Type)
        {
            if (Type == EslResetType.DEACTIVATE)
                Disassociate();
            else
                Send(EslCmdId.RESET, new byte[] { (byte)Type }, EslCmdFlag.Reset);
        }

        /// <summary>
        /// The label's firmware is updated from the file loaded in the station once it polls;
        /// -1 when the station holds none.
        /// </summary>
        public int FirmwareUpdate()
        {
            if (!station.HasFirmwareLoaded)
                return -1;
            IsFirmwareDirty = true;
            return 0;
        }

        /// <summary>
        /// Drops every command the station holds for the label.
        /// </summary>
        public void Purge()
        {
            station.Purge(this);
        }

        /// <summary>
        /// INFO to the label: [info id][length][value] sets values, and a length of 0 asks for one;
        /// an empty INFO asks for all. The label answers with INFO.
        /// </summary>
        public void RequestSettings()
        {
            Send(EslCmdId.INFO, new byte[0], EslCmdFlag.RequestSetting);
        }

        public void RequestStatus()
        {
            List<byte> data = new List<byte>();
            foreach (EslInfoIds id in new[] { EslInfoIds.BATT_VOLTAGE, EslInfoIds.RX_LQI, EslInfoIds.IMAGE_ID, EslInfoIds.BOOT_COUNTER, EslInfoIds.TEMPERATURE_RANGE })
                data.AddRange(new byte[] { (byte)id, 0 });
            Send(EslCmdId.INFO, data.ToArray(), EslCmdFlag.RequestSetting);
        }

        public void ApplySettings()
        {
            SendSettings(EslCmdFlag.RequestSetting, Settings.Pending.Keys);
        }

        public void UpdateWhiteList(List<EslBaseStation> BaseStations, ushort LanId)
        {
            Settings.Set(EslInfoIds.WHITE_LIST_LAN_ID, LanId, 2);
            Settings.Set(EslInfoIds.WHITE_LIST_CNT, BaseStations.Count, 1);
            SendSettings(EslCmdFlag.UpdateLanId, new[] { EslInfoIds.WHITE_LIST_LAN_ID, EslInfoIds.WHITE_LIST_CNT });
        }

        public void SetLanId()
        {
            Settings.Set(EslInfoIds.WHITE_LIST_LAN_ID, (station.CurrentLanId ?? station.LanId) ?? 0, 2);
            SendSettings(EslCmdFlag.UpdateLanId, new[] { EslInfoIds.WHITE_LIST_LAN_ID });
        }

        public void ClearLanId()
        {
            Settings.Set(EslInfoIds.WHITE_LIST_LAN_ID, 0, 2);
            SendSettings(EslCmdFlag.UpdateLanId, new[] { EslInfoIds.WHITE_LIST_LAN_ID });
        }

        /// <summary>
        /// Sends the staged values of the ids, if any, as one INFO.
        /// </summary>
        private void SendSettings(EslCmdFlag flag, IEnumerable<EslInfoIds> ids)
        {
            List<byte> data = new List<byte>();
            lock (Settings)
            {
                foreach (EslInfoIds id in ids)
                {
                    data.Add((byte)id);
                    data.Add((byte)Settings.Pending[id].Length);
                    data.AddRange(Settings.Pending[id]);
                }
            }
            if (data.Count > 0)
                Send(EslCmdId.INFO, data.ToArray(), flag);
        }

        public void RequestRfTest(ushort time, byte channel, RfTestMode mode)
        {
            RequestRfTest(time, channel, mode, 0, 0);
        }

        public void RequestRfTest(ushort time, byte channel, RfTestMode mode, byte on_time, byte off_time)
        {
            Send(EslCmdId.RF_TEST, RfTestData(time, channel, mode, on_time, off_time), EslCmdFlag.RfTransmitTest);
        }

        public void RequestAddressChange(MAC_Address Address)
        {
            Send(EslCmdId.ADDR_CHANGE, AddressData(Address), EslCmdFlag.RequestAddrChange);
        }

        /// <summary>
        /// 1 when the tones don't fit a frame.
        /// </summary>
        public byte Sound(ushort Duration, SoundVolume Volume, List<ushort> Tones)
        {
            return SendIfFits(EslCmdId.SOUND_CONTROL_CMD, SoundData(Duration, Volume, Tones.SelectMany(t => Words(t))), EslCmdFlag.None);
        }

        /// <summary>
        /// 1 for a note out of range or too many.
        /// </summary>
        public byte MidiSound(ushort Duration, SoundVolume Volume, List<EslMidiSoundOptionType> Tones)
        {
            if (Tones.Any(t => (t & (EslMidiSoundOptionType.TOO_LOW | EslMidiSoundOptionType.TOO_HIGH)) != 0))
                return 1;
            return SendIfFits(EslCmdId.MIDI_SOUND_CMD, SoundData(Duration, Volume, Tones.Select(t => (byte)t)), EslCmdFlag.None);
        }

        public byte LedCommand(byte SettingsSetLED, EslLedOptionType? Options, ushort Duration, byte Duty_Cycle, ushort Reps)
        {
            Send(EslCmdId.LED_CONTROL_CMD, LedData(SettingsSetLED, Options, Duration, Duty_Cycle, Reps), EslCmdFlag.SetLED);
            return 0;
        }

        public byte InputResponse(byte Event, byte AckNak, uint SeqNumber, uint Control)
        {
            Send(EslCmdId.INPUT_EVENT, InputResponseData(Event, AckNak, SeqNumber, Control), EslCmdFlag.None);
            return 0;
        }

        private byte SendIfFits(EslCmdId CmdId, byte[] data, EslCmdFlag flag)
        {
            if (data.Length > new EslCmd(Encrypted).MaxPacketSize)
                return 1;
            Send(CmdId, data, flag);
            return 0;
        }
        #endregion

        #region Payloads
        /// <summary>
        /// Big-endian u16 of each value.
        /// </summary>
        internal static byte[] Words(params int[] values)
        {
            return values.SelectMany(v => new[] { (byte)(v >> 8), (byte)v }).ToArray();
        }

        /// <summary>
        /// ASSOCIATE to the label: [channel][PAN u16][LAN u16] of the network to join.
        /// </summary>
        internal static byte[] AssociateData(byte Channel, ushort PanId, ushort LanId)
        {
            return new byte[] { Channel, (byte)(PanId >> 8), (byte)PanId, (byte)(LanId >> 8), (byte)LanId };
        }

        /// <summary>
        /// IMAGE_CLEAR of an area: [image id][red][green][blue][x u16][y u16][width u16][height u16].
        /// </summary>
        internal static byte[] EraseData(Color color, Rectangle rec, byte ImageId)
        {
            return new byte[] { ImageId, color.R, color.G, color.B }.Concat(Words(rec.X, rec.Y, rec.Width, rec.Height)).ToArray();
        }

        /// <summary>
        /// SYNC_REQUEST_CMD: [image id][sequence nr][sync time u16].
        /// </summary>
        internal static byte[] SyncData(byte ImageId, byte SeqNr, ushort SyncTime)
        {
            return new byte[] { ImageId, SeqNr, (byte)(SyncTime >> 8), (byte)SyncTime };
        }

        /// <summary>
        /// RF_TEST: [channel][time u16][mode], plus [on time][off time] for keyed random data.
        /// </summary>
        internal static byte[] RfTestData(ushort time, byte channel, RfTestMode mode, byte on_time, byte off_time)
        {
            if (mode == RfTestMode.TX_NONSTOP_RANDOM && on_time != 0 && off_time != 0)
                return new byte[] { channel, (byte)(time >> 8), (byte)time, (byte)mode, on_time, off_time };
            return new byte[] { channel, (byte)(time >> 8), (byte)time, (byte)mode };
        }

        /// <summary>
        /// ADDR_CHANGE: [new MAC]; the label answers with it.
        /// </summary>
        internal static byte[] AddressData(MAC_Address Address)
        {
            byte[] data = new byte[8];
            Address.CopyTo(data, 0);
            return data;
        }

        /// <summary>
        /// SOUND_CONTROL_CMD and MIDI_SOUND_CMD: [duration u16][volume], then the tones (u16 each)
        /// or the notes (a byte each).
        /// </summary>
        internal static byte[] SoundData(ushort Duration, SoundVolume Volume, IEnumerable<byte> tones)
        {
            return Words(Duration).Concat(new[] { (byte)Volume }).Concat(tones).ToArray();
        }

        /// <summary>
        /// LED_CONTROL_CMD: [settings][options][duration u16][duty cycle][repetitions u16].
        /// </summary>
        internal static byte[] LedData(byte SettingsSetLED, EslLedOptionType? Options, ushort Duration, byte Duty_Cycle, ushort Reps)
        {
            return new byte[] { SettingsSetLED, (byte)(Options ?? EslLedOptionType.OFF), (byte)(Duration >> 8), (byte)Duration, Duty_Cycle, (byte)(Reps >> 8), (byte)Reps };
        }

        /// <summary>
        /// INPUT_EVENT to the label: [event][ack/nak][sequence nr u32][control u32].
        /// </summary>
        internal static byte[] InputResponseData(byte Event, byte AckNak, uint SeqNumber, uint Control)
        {
            return new byte[] { Event, AckNak, (byte)(SeqNumber >> 24), (byte)(SeqNumber >> 16), (byte)(SeqNumber >> 8), (byte)SeqNumber,
                                (byte)(Control >> 24), (byte)(Control >> 16), (byte)(Control >> 8), (byte)Control };
        }
        #endregion

        #region Properties
        public EslBaseStation BaseStation { get => station; }

        public MAC_Address MAC { get => mac; }

        public EslStatus Status { get; set; } = EslStatus.UNKNOWN;

        public EslVariant Variant { get; set; } = EslVariant.UNKNOWN;

        public string Version { get; set; }

        public string SubVersion { get => Settings.Text(EslInfoIds.SUBPROCESSOR_VERSION); }

        public bool Encrypted { get; set; } = false;

        public bool ForwardPolls { get; set; } = false;

        public bool Syncronized { get; set; } = false;

        public int Width { get => EslVariantInfo.Info(Variant).Width; }

        public int Height { get => EslVariantInfo.Info(Variant).Height; }

        public ushort? ImageId { get; private set; }

        /// <summary>
        /// Image id 0 is the label's factory image.
        /// </summary>
        public bool HasDefaultImage { get => ImageId == 0; }

        public DateTime LastPoll { get; private set; } = DateTime.MinValue;

        public DateTime LastInfo { get; private set; } = DateTime.MinValue;

        public DateTime LastImage { get; private set; } = DateTime.MinValue;

        public int? lqi { get; private set; }

        public int? lqi_rx { get; private set; }

        public bool IsBusy { get => (WaitResponse & EslCmdFlag.ImageUpdateBusy) != 0; }

        /// <summary>
        /// An image waits to be sent or is being sent.
        /// </summary>
        public bool IsPending { get => Images.HasPending || Images.ActiveImage != null; }

        public ushort ActivePollInterval { get => Settings.ActivePollInterval; }

        public ushort? AssociateInterval { get => (ushort?)Settings.Number(EslInfoIds.ASSOCIATE_INTERVAL); set => Settings.Set(EslInfoIds.ASSOCIATE_INTERVAL, value, 2); }

        public ushort? PollInterval { get => Settings.PollInterval; set => Settings.Set(EslInfoIds.POLLING_INTERVAL, value, 2); }

        public ushort? PollTimeout { get => (ushort?)Settings.Number(EslInfoIds.POLLING_TIMEOUT); set => Settings.Set(EslInfoIds.POLLING_TIMEOUT, value, 2); }

        public ushort? PollInfoRatio { get => (ushort?)Settings.Number(EslInfoIds.REPORT_RATIO); set => Settings.Set(EslInfoIds.REPORT_RATIO, value, 2); }

        public byte? TemperatureSetting { get => (byte?)Settings.Number(EslInfoIds.TEMPERATURE_FACT); set => Settings.Set(EslInfoIds.TEMPERATURE_FACT, value, 1); }

        public EslDisplayOptionType? DisplayOptions { get => (EslDisplayOptionType?)Settings.Number(EslInfoIds.DISPLAY_OPTIONS); set => Settings.Set(EslInfoIds.DISPLAY_OPTIONS, (long?)value, 1); }

        public EslLedOptionType? LedOptions { get => (EslLedOptionType?)Settings.Number(EslInfoIds.BACKLIGHT); set => Settings.Set(EslInfoIds.BACKLIGHT, (long?)value, 1); }

        public EslScanChannelType? ScanChannels
        {
            get => (EslScanChannelType?)(Settings.Number(EslInfoIds.CHANNEL_LIST_EXT) ?? Settings.Number(EslInfoIds.CHANNEL_LIST));
            set => Settings.Set(EslInfoIds.CHANNEL_LIST_EXT, (long?)value, 4);
        }

        public EslNfcOptionType? NfcOptions { get => (EslNfcOptionType?)Settings.Number(EslInfoIds.CARD_OPTIONS); set => Settings.Set(EslInfoIds.CARD_OPTIONS, (long?)value, 1); }

        public EslPowerSavingType? PowerSaving { get => (EslPowerSavingType?)Settings.Number(EslInfoIds.POWER_SAVING_MODE); set => Settings.Set(EslInfoIds.POWER_SAVING_MODE, (long?)value, 1); }

        public ushort? WhiteListedLanId { get => (ushort?)Settings.Number(EslInfoIds.WHITE_LIST_LAN_ID); }

        public ushort? BootCounter { get => (ushort?)Settings.Number(EslInfoIds.BOOT_COUNTER); }

        /// <summary>
        /// BATT_VOLTAGE is the label's reading on its 0 (empty) to 7 (full) scale.
        /// </summary>
        public float? BatteryVoltage { get => Settings.Number(EslInfoIds.BATT_VOLTAGE); }

        public BatteryLevels? BatteryStatus
        {
            get
            {
                float? v = BatteryVoltage;
                if (v == null)
                    return null;
                return v >= 4 ? BatteryLevels.Full : v >= 2 ? BatteryLevels.AlmostFull : v >= 1 ? BatteryLevels.Low : BatteryLevels.Empty;
            }
        }

        /// <summary>
        /// TEMPERATURE_RANGE: [lowest][highest][current] in degrees, signed.
        /// </summary>
        public sbyte? Temperature
        {
            get
            {
                byte[] v = Settings.Value(EslInfoIds.TEMPERATURE_RANGE);
                return v != null && v.Length >= 3 ? (sbyte?)(sbyte)v[2] : null;
            }
        }
        #endregion

        public override string ToString()
        {
            return mac.ToString();
        }

        public void Dispose()
        {
            Images.Clear();
        }
    }
}
