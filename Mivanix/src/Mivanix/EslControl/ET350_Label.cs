/*
 * Represents one label behind an ET350 station and keeps its state in step with the frames that
 * pass through that station. Outgoing commands are built in Send, which marks the awaited answer's
 * flag in WaitResponse and queues the frame at the station. ProcessEslCommand takes the station's
 * incoming frames for this label, updates the state, clears the matching flags and then raises the
 * station's events. Images wait in a locked list, are uploaded as a folder through the station,
 * and become the current image once the station's upload event names this label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Mivanix.EslControl
{
    /// <summary>
    /// A label behind an ET350 base station. Its commands go to the station as ESL frames with
    /// RfEslLabel's payloads, its images as a folder over SFTP, and the station's frames from it
    /// raise the station's events.
    /// </summary>
    internal class ET350_Label : EslLabel
    {
        private readonly ET350_BaseStation station;
        private readonly List<EslImage> images = new List<EslImage>();
        /// <summary>
        /// The image whose upload is running; set by StartImageUpdate and moved to current when the
        /// upload completes.
        /// </summary>
        private EslImage sending = null;
        /// <summary>
        /// The image last uploaded; CurrentImage returns its bitmap, or null before the first
        /// upload.
        /// </summary>
        private EslImage current = null;
        /// <summary>
        /// Set by the first ASSOCIATE frame, or by the first other frame except REACTIVATE_EVENT;
        /// either one raises the associate event once.
        /// </summary>
        private bool associated = false;

        public ET350_Label(ET350_BaseStation bs, MAC_Address mac)
        {
            station = bs;
            MAC = mac;
        }

        #region Station side
        /// <summary>
        /// Commands sent and not yet answered; CmdStart is when the last one was sent.
        /// </summary>
        internal EslCmdFlag WaitResponse { get; set; } = EslCmdFlag.None;

        /// <summary>
        /// MinValue until the first Send or image upload stamps it.
        /// </summary>
        internal DateTime CmdStart { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// Handles a frame from this label: events go to the station's hooks, an answer clears
        /// the flag of its command and raises the command event.
        /// </summary>
        internal void ProcessEslCommand(EslCmd cmd, ET350_BaseStation bs)
        {
            // An answer without payload is handled as an empty array, so the length checks below
            // need no null test.
            byte[] data = cmd.Data ?? new byte[0];
            // Every frame from the label renews LastPoll, whatever its command.
            LastPoll = DateTime.UtcNow;
            // A label that is not known yet and polls has joined the station before this driver.
            if (!associated && cmd.CmdId != EslCmdId.ASSOCIATE && cmd.CmdId != EslCmdId.REACTIVATE_EVENT)
            {
                associated = true;
                // Raised before the frame itself is handled, so a first POLL, for example, raises
                // the associate event and then the poll event.
                bs.OnAssociateEvent(this);
            }
            switch (cmd.CmdId)
            {
                case EslCmdId.ASSOCIATE:
                    associated = true;
                    // The association frame carries info entries; they are read before the event
                    // is raised.
                    ReadInfo(data);
                    bs.OnAssociateEvent(this);
                    break;
                case EslCmdId.POLL:
                    // POLL: [link quality at the station], optional.
                    if (data.Length > 0)
                        lqi = data[0];
                    bs.OnPollEvent(this);
                    break;
                case EslCmdId.INPUT_EVENT:
                    bs.OnInputEvent(this, data);
                    break;
                case EslCmdId.REACTIVATE_EVENT:
                    bs.OnReactivateEvent(this);
                    break;
                case EslCmdId.ERROR_REPORT:
                    // An error while a firmware update is outstanding counts as that update's
                    // failure. The dirty mark and its flag are cleared, and the firmware error
                    // event is raised instead of the general report.
                    if (IsFirmwareDirty)
                    {
                        IsFirmwareDirty = false;
                        WaitResponse &= ~EslCmdFlag.FirmwareUpdateRequest;
                        // An empty report gives EslCmdError.UNKNOWN.
                        bs.OnEslFirmwareUpdateError(this, data.Length > 0 ? (EslCmdError)data[0] : EslCmdError.UNKNOWN);
                    }
                    else
                        bs.OnEslErrorReport(this, data.Length > 0 ? (EslCmdError)data[0] : EslCmdError.UNKNOWN, data);
                    break;
                case EslCmdId.RF_TEST:
                    // The RF test answer clears only its own flag and goes to the test event, not
                    // to the command-complete event.
                    WaitResponse &= ~EslCmdFlag.RfTransmitTest;
                    bs.OnRfTestCommand(this, data);
                    break;
                case EslCmdId.FIRMWARE_UPDATE_DONE:
                    // Clearing the mark lets RequestFirmwareUpdate send again.
                    IsFirmwareDirty = false;
                    WaitResponse &= ~EslCmdFlag.FirmwareUpdateRequest;
                    bs.OnEslFirmwareUpdateCompleteEvent(this);
                    break;
                default:
                    // Any other command is taken as an answer. INFO answers carry info entries;
                    // ACTIVE_POLL_INTERVAL carries a big-endian 16-bit value, so bytes 0x00 0x3C
                    // give 60. A shorter payload leaves the interval unchanged.
                    if (cmd.CmdId == EslCmdId.INFO)
                        ReadInfo(data);
                    else if (cmd.CmdId == EslCmdId.ACTIVE_POLL_INTERVAL && data.Length >= 2)
                        ActivePollInterval = (ushort)((data[0] << 8) | data[1]);
                    // Clears only the flag that RfEslLabel.AnswerFlag gives for this command;
                    // other waits stay.
                    WaitResponse &= ~RfEslLabel.AnswerFlag(cmd.CmdId);
                    Status = EslStatus.COMMAND_COMPLETED;
                    bs.OnCommandCompleteEvent(this, cmd.CmdId, data);
                    break;
            }
        }

        /// <summary>
        /// Queues one frame for this label through the station: 0, or 1 when the data doesn't fit
        /// a frame.
        /// </summary>
        private byte Send(EslCmdId id, EslCmdFlag flag, params byte[] data)
        {
            // The frame takes the label's current Encrypted setting and its MAC as a 64-bit
            // number.
            EslCmd cmd = new EslCmd(Encrypted) { CmdId = id, mac = MAC.Int64, Data = data };
            // Checked before any state changes, so a refused command leaves WaitResponse and
            // CmdStart as they were.
            if (data.Length > cmd.MaxPacketSize)
                return 1;
            WaitResponse |= flag;
            // Renewed on every send, even with EslCmdFlag.None, so it times the latest command.
            CmdStart = DateTime.UtcNow;
            station.EnqueueCmd(cmd);
            return 0;
        }
        #endregion

        #region Settings and info
        /// <summary>
        /// Info entries: id, value length, value.
        /// </summary>
        private static void AddInfo(List<byte> info, EslInfoIds id, long? value, int length)
        {
            // Unset settings are left out of the frame, so only the set ones are sent.
            if (value == null)
                return;
            info.Add((byte)id);
            info.Add((byte)length);
            // Writes the value big-endian over length bytes: PollInterval 300 with length 2 gives
            // id, 2, 0x01, 0x2C.
            for (int i = length - 1; i >= 0; i--)
                info.Add((byte)(value.Value >> (8 * i)));
        }

        private void ReadInfo(byte[] data)
        {
            // Stamped even when the frame has no entries, which makes HasInfo true.
            LastInfo = DateTime.UtcNow;
            foreach (KeyValuePair<EslInfoIds, byte[]> entry in RfEslLabel.InfoEntries(data))
            {
                // Each value is read both as a big-endian number and as ASCII text; each case uses
                // the form it needs.
                ulong v = RfEslLabel.BigEndian(entry.Value);
                string text = System.Text.Encoding.ASCII.GetString(entry.Value);
                // Ids without a case are ignored.
                switch (entry.Key)
                {
                    case EslInfoIds.DISPLAY_VARIANT: Variant = (EslVariant)v; break;
                    case EslInfoIds.ESL_VERSION: Version = text; break;
                    case EslInfoIds.SUBPROCESSOR_VERSION: SubVersion = text; break;
                    case EslInfoIds.ASSOCIATE_INTERVAL: AssociateInterval = (ushort)v; break;
                    case EslInfoIds.POLLING_INTERVAL: PollInterval = (ushort)v; break;
                    case EslInfoIds.POLLING_TIMEOUT: PollTimeout = (ushort)v; break;
                    case EslInfoIds.REPORT_RATIO: PollInfoRatio = (ushort)v; break;
                    case EslInfoIds.ACTIVE_POLL_INTERVALS: ActivePollInterval = (ushort)v; break;
                    case EslInfoIds.RX_LQI: lqi_rx = (int)v; break;
                    case EslInfoIds.IMAGE_ID: ImageId = (ushort)v; break;
                    case EslInfoIds.BOOT_COUNTER: BootCounter = (ushort)v; break;
                    case EslInfoIds.TEMPERATURE_FACT: TemperatureSetting = (byte)v; break;
                    case EslInfoIds.CHANNEL_LIST_EXT: ScanChannels = (EslScanChannelType)v; break;
                    case EslInfoIds.DISPLAY_OPTIONS: DisplayOptions = (EslDisplayOptionType)v; break;
                    case EslInfoIds.BACKLIGHT: LedOptions = (EslLedOptionType)v; break;
                    case EslInfoIds.WHITE_LIST_LAN_ID: WhiteListedLanId = (ushort)v; break;
                    case EslInfoIds.POWER_SAVING_MODE: PowerSaving = (EslPowerSavingType)v; break;
                    case EslInfoIds.CARD_OPTIONS: NfcOptions = (EslNfcOptionType)v; break;
                }
            }
        }

        /// <summary>
        /// Sends the settings that are set as one INFO frame.
        /// </summary>
        public void ApplySettings()
        {
            // Widths are 2 bytes for the intervals, timeout and ratio, 4 for the channel list, and
            // 1 for the rest.
            List<byte> info = new List<byte>();
            AddInfo(info, EslInfoIds.ASSOCIATE_INTERVAL, AssociateInterval, 2);
            AddInfo(info, EslInfoIds.POLLING_INTERVAL, PollInterval, 2);
            AddInfo(info, EslInfoIds.POLLING_TIMEOUT, PollTimeout, 2);
            AddInfo(info, EslInfoIds.REPORT_RATIO, PollInfoRatio, 2);
            AddInfo(info, EslInfoIds.TEMPERATURE_FACT, TemperatureSetting, 1);
            AddInfo(info, EslInfoIds.CHANNEL_LIST_EXT, (long?)ScanChannels, 4);
            AddInfo(info, EslInfoIds.DISPLAY_OPTIONS, (long?)DisplayOptions, 1);
            AddInfo(info, EslInfoIds.BACKLIGHT, (long?)LedOptions, 1);
            AddInfo(info, EslInfoIds.POWER_SAVING_MODE, (long?)PowerSaving, 1);
            AddInfo(info, EslInfoIds.CARD_OPTIONS, (long?)NfcOptions, 1);
            // With no setting set, nothing is sent and no flag is raised.
            if (info.Count > 0)
                Send(EslCmdId.INFO, EslCmdFlag.RequestSetting, info.ToArray());
        }

        public void RequestSettings()
        {
            // An INFO frame with no data; its answer reaches ReadInfo through the default case of
            // ProcessEslCommand.
            Send(EslCmdId.INFO, EslCmdFlag.RequestSetting);
        }

        /// <summary>
        /// Asks for the status values: an entry of length 0 asks for that value.
        /// </summary>
        public void RequestStatus()
        {
            List<byte> info = new List<byte>();
            // Builds six bytes: each id followed by a 0 length.
            foreach (EslInfoIds id in new[] { EslInfoIds.RX_LQI, EslInfoIds.IMAGE_ID, EslInfoIds.BOOT_COUNTER })
                info.AddRange(new byte[] { (byte)id, 0 });
            Send(EslCmdId.INFO, EslCmdFlag.RequestSetting, info.ToArray());
        }

        public void UpdateWhiteList(List<EslBaseStation> BaseStations, ushort LanId)
        {
            List<byte> info = new List<byte>();
            // Only the LAN id and the station count are sent, not the stations themselves.
            AddInfo(info, EslInfoIds.WHITE_LIST_LAN_ID, LanId, 2);
            // The count is written as one byte, so only its low 8 bits are kept.
            AddInfo(info, EslInfoIds.WHITE_LIST_CNT, BaseStations.Count, 1);
            Send(EslCmdId.INFO, EslCmdFlag.UpdateLanId, info.ToArray());
        }

        /// <summary>
        /// White-lists the label to its station's LAN.
        /// </summary>
        public void SetLanId()
        {
            // A station without a LAN id white-lists LAN 0.
            UpdateWhiteList(new List<EslBaseStation> { station }, station.LanId ?? 0);
        }

        public void ClearLanId()
        {
            // Clearing sends LAN 0 with a count of 0.
            UpdateWhiteList(new List<EslBaseStation>(), 0);
        }
        #endregion

        #region Images
        public void AddImage(EslImage image)
        {
            lock (images)
            {
                // An image with the same ImageId replaces the older one, even if that one is not
                // yet sent. The new image goes to the end of the list.
                images.RemoveAll(i => i.ImageId == image.ImageId);
                images.Add(image);
            }
        }

        public void RemoveImage()
        {
            lock (images)
                images.Clear();
        }

        public void RemoveImage(byte ImageId)
        {
            lock (images)
                images.RemoveAll(i => i.ImageId == ImageId);
        }

        /// <summary>
        /// Uploads the folder of the next added image (its ImagePath, or the folder of that
        /// file) to ET350/Images/MAC/ on the station; the upload ends in the image update event.
        /// </summary>
        /// <param name="DoRefresh">Not used: the ET350 shows the uploaded folder by itself</param>
        /// <returns>True while the upload runs</returns>
        public bool StartImageUpdate(bool DoRefresh)
        {
            lock (images)
            {
                // The busy test and the pick happen under one lock. images[0] is the earliest
                // added image that has not been replaced.
                if (IsBusy || images.Count == 0)
                    return false;
                sending = images[0];
            }
            string path = sending.ImagePath;
            WaitResponse |= EslCmdFlag.SendImage;
            CmdStart = DateTime.UtcNow;
            // Removing before adding keeps a single subscription when this runs again before an
            // upload ends.
            station.UploadCompleteEvent -= UploadComplete;
            station.UploadCompleteEvent += UploadComplete;
            // A null path or an existing folder is passed as is. Any other path, such as an image
            // file, uploads its containing folder, so img\a.png gives img.
            station.UploadDirectory(path == null || Directory.Exists(path) ? path : Path.GetDirectoryName(path), this);
            return IsBusy;
        }

        private void UploadComplete(string path, EslLabel esl)
        {
            // The station raises this for every upload. One for another label, or one arriving
            // after Purge cleared the wait, is ignored.
            if (esl != this || (WaitResponse & EslCmdFlag.SendImage) == 0)
                return;
            // Unsubscribes at once, so later uploads don't reach this label.
            station.UploadCompleteEvent -= UploadComplete;
            WaitResponse &= ~EslCmdFlag.SendImage;
            // The image stays listed while it uploads, so IsPending remains true until this point.
            lock (images)
                images.Remove(sending);
            current = sending;
            ImageId = sending.ImageId;
            LastImage = DateTime.UtcNow;
            // Raised last, after the current image, ImageId and LastImage are updated.
            station.OnImageUpdateEvent(this);
        }

        public Bitmap CurrentImage()
        {
            return current?.ImgBitmap;
        }

        public void RequestImageRefresh()
        {
            Send(EslCmdId.IMAGE_REFRESH, EslCmdFlag.ImageRefresh);
        }

        public void RequestErase(Color color, Rectangle rec, byte ImageId)
        {
            Send(EslCmdId.IMAGE_CLEAR, EslCmdFlag.ClearImage, RfEslLabel.EraseData(color, rec, ImageId));
        }

        public void RequestSynchronizedImageUpdate(byte ImageId, byte SeqNr, ushort SyncTime)
        {
            // Sent with no wait flag, so no answer is awaited.
            Send(EslCmdId.SYNC_REQUEST_CMD, EslCmdFlag.None, RfEslLabel.SyncData(ImageId, SeqNr, SyncTime));
        }

        /// <summary>
        /// IMAGE_SECTION_CMD: [section id][x u16][y u16][width u16][height u16] each.
        /// </summary>
        public byte ImageSectionUpdate(byte SectionID, List<Rectangle> Sections)
        {
            // Each rectangle adds 8 bytes, so n sections need 1 + 8n bytes. Too many sections make
            // Send return 1 with nothing queued.
            List<byte> data = new List<byte> { SectionID };
            foreach (Rectangle r in Sections)
                data.AddRange(RfEslLabel.Words(r.X, r.Y, r.Width, r.Height));
            return Send(EslCmdId.IMAGE_SECTION_CMD, EslCmdFlag.None, data.ToArray());
        }
        #endregion

        #region Commands
        public void Associate(byte Channel, ushort PanId, ushort LanId)
        {
            Send(EslCmdId.ASSOCIATE, EslCmdFlag.None, RfEslLabel.AssociateData(Channel, PanId, LanId));
        }

        /// <summary>
        /// Deactivates the label: a reset of type DEACTIVATE.
        /// </summary>
        public void Disassociate()
        {
            // Waits under the DisAssosiate flag; the NrOfScans overload adds that count as a
            // second byte.
            Send(EslCmdId.RESET, EslCmdFlag.DisAssosiate, (byte)EslResetType.DEACTIVATE);
        }

        public void Disassociate(byte NrOfScans)
        {
            Send(EslCmdId.RESET, EslCmdFlag.DisAssosiate, (byte)EslResetType.DEACTIVATE, NrOfScans);
        }

        public void RequestReset(EslResetType Type)
        {
            Send(EslCmdId.RESET, EslCmdFlag.Reset, (byte)Type);
        }

        public void RequestRfTest(ushort time, byte channel, RfTestMode mode)
        {
            // The short form sends zero on and off times.
            RequestRfTest(time, channel, mode, 0, 0);
        }

        public void RequestRfTest(ushort time, byte channel, RfTestMode mode, byte on_time, byte off_time)
        {
            Send(EslCmdId.RF_TEST, EslCmdFlag.RfTransmitTest, RfEslLabel.RfTestData(time, channel, mode, on_time, off_time));
        }

        public void RequestAddressChange(MAC_Address Address)
        {
            Send(EslCmdId.ADDR_CHANGE, EslCmdFlag.RequestAddrChange, RfEslLabel.AddressData(Address));
        }

        public byte Sound(ushort Duration, SoundVolume Volume, List<ushort> Tones)
        {
            // Each tone is turned into its 16-bit words before SoundData packs them with the
            // duration and volume.
            return Send(EslCmdId.SOUND_CONTROL_CMD, EslCmdFlag.None, RfEslLabel.SoundData(Duration, Volume, Tones.SelectMany(t => RfEslLabel.Words(t))));
        }

        public byte MidiSound(ushort Duration, SoundVolume Volume, List<EslMidiSoundOptionType> Tones)
        {
            // Each MIDI option is cast to one byte.
            return Send(EslCmdId.MIDI_SOUND_CMD, EslCmdFlag.None, RfEslLabel.SoundData(Duration, Volume, Tones.Select(t => (byte)t)));
        }

        public byte LedCommand(byte SettingsSetLED, EslLedOptionType? Options, ushort Duration, byte Duty_Cycle, ushort Reps)
        {
            return Send(EslCmdId.LED_CONTROL_CMD, EslCmdFlag.SetLED, RfEslLabel.LedData(SettingsSetLED, Options, Duration, Duty_Cycle, Reps));
        }

        public byte InputResponse(byte Event, byte AckNak, uint SeqNumber, uint Control)
        {
            return Send(EslCmdId.INPUT_EVENT, EslCmdFlag.None, RfEslLabel.InputResponseData(Event, AckNak, SeqNumber, Control));
        }

        /// <summary>
        /// Asks the station to update this label with its loaded firmware.
        /// </summary>
        /// <returns>0 when queued, -1 when refused</returns>
        public int FirmwareUpdate()
        {
            // The station decides whether to accept; a refusal gives -1.
            return station.FirmwareUpdateRequest(this) ? 0 : -1;
        }

        /// <summary>
        /// Sends FIRMWARE_UPDATE_REQ with the name of the firmware file loaded on the station.
        /// </summary>
        public bool RequestFirmwareUpdate()
        {
            // Refused when no firmware is loaded on the station, or while an update is already
            // outstanding, so only one FIRMWARE_UPDATE_REQ is outstanding at a time.
            if (!station.HasFirmwareLoaded || IsFirmwareDirty)
                return false;
            // Cleared again by FIRMWARE_UPDATE_DONE, by an ERROR_REPORT, or by a purge.
            IsFirmwareDirty = true;
            // The payload is the loaded file's name in ASCII.
            Send(EslCmdId.FIRMWARE_UPDATE_REQ, EslCmdFlag.FirmwareUpdateRequest, System.Text.Encoding.ASCII.GetBytes(station.FirmwareLoaded));
            return true;
        }

        /// <summary>
        /// The ET350 display takes no waveform.
        /// </summary>
        public FirmwareUpdateState UpdateWaveForm(string FileName)
        {
            return FirmwareUpdateState.FilewareFileNotValid;
        }

        /// <summary>
        /// Drops every command waiting for this label.
        /// </summary>
        public void Purge()
        {
            // Local state is reset first; then the station drops this label's queued frames.
            RemoveImage();
            IsFirmwareDirty = false;
            WaitResponse = EslCmdFlag.None;
            station.Purge(this);
        }

        public void Purge(EslCmdType CmdType)
        {
            // Only the flags of this command type are cleared. Images are dropped only for image
            // commands, and the firmware mark only for firmware commands.
            WaitResponse &= ~RfEslLabel.PurgeFlags(CmdType);
            if (CmdType == EslCmdType.IMAGE_CMDS)
                RemoveImage();
            else if (CmdType == EslCmdType.FIRMWARE_UPDATA_CMDS)
                IsFirmwareDirty = false;
        }
        #endregion

        #region Properties
        public ushort? AssociateInterval { get; set; }

        public EslBaseStation BaseStation => station;

        /// <summary>
        /// The ET350 display reports no battery or temperature, so these stay null.
        /// </summary>
        public float? BatteryVoltage { get; }

        public BatteryLevels? BatteryStatus { get; }

        public sbyte? Temperature { get; }

        public ushort? BootCounter { get; private set; }

        public ushort? WhiteListedLanId { get; private set; }

        public EslDisplayOptionType? DisplayOptions { get; set; }

        public EslLedOptionType? LedOptions { get; set; }

        public bool ForwardPolls { get; set; }

        /// <summary>
        /// True after the first ReadInfo, which stamps LastInfo.
        /// </summary>
        public bool HasInfo => LastInfo != DateTime.MinValue;

        /// <summary>
        /// ImageId stays null until an upload completes or an IMAGE_ID info entry is read.
        /// </summary>
        public bool HasDefaultImage => ImageId == null;

        public int Width => EslVariantInfo.Info(Variant).Width;

        public int Height => EslVariantInfo.Info(Variant).Height;

        public ushort? ImageId { get; private set; }

        /// <summary>
        /// Counts construction as the first sign of life; each frame renews it.
        /// </summary>
        public DateTime LastPoll { get; private set; } = DateTime.UtcNow;

        public DateTime LastInfo { get; private set; } = DateTime.MinValue;

        public DateTime LastImage { get; private set; } = DateTime.MinValue;

        public int? lqi { get; private set; }

        public int? lqi_rx { get; private set; }

        public MAC_Address MAC { get; }

        public ushort? PollInfoRatio { get; set; }

        public ushort? PollInterval { get; set; }

        /// <summary>
        /// Set by an ACTIVE_POLL_INTERVAL answer or an ACTIVE_POLL_INTERVALS info entry; 0 until
        /// then.
        /// </summary>
        public ushort ActivePollInterval { get; private set; }

        public bool IsFirmwareDirty { get; private set; }

        /// <summary>
        /// An image transfer step is still waiting.
        /// </summary>
        public bool IsBusy => (WaitResponse & EslCmdFlag.ImageUpdateBusy) != 0;

        /// <summary>
        /// Images are added and not yet sent.
        /// </summary>
        public bool IsPending
        {
            get
            {
                // True also while the image being uploaded is still listed, since it is removed
                // only on completion.
                lock (images)
                    return images.Count > 0;
            }
        }

        public ushort? PollTimeout { get; set; }

        public bool Syncronized { get; set; }

        public EslScanChannelType? ScanChannels { get; set; }

        public EslStatus Status { get; set; } = EslStatus.UNKNOWN;

        public byte? TemperatureSetting { get; set; }

        public EslNfcOptionType? NfcOptions { get; set; }

        public EslPowerSavingType? PowerSaving { get; set; }

        /// <summary>
        /// ET350 until a DISPLAY_VARIANT info entry sets it.
        /// </summary>
        public EslVariant Variant { get; set; } = EslVariant.ET350;

        public string Version { get; set; }

        public string SubVersion { get; private set; }

        public bool Encrypted { get; set; }
        #endregion

        public override string ToString()
        {
            return MAC.ToString();
        }

        public void Dispose()
        {
            // Unsubscribes from the station's upload event, then drops the queued images.
            station.UploadCompleteEvent -= UploadComplete;
            RemoveImage();
        }
    }
}
