using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;

namespace Mivanix.EslControl
{
    /// <summary>
    /// An ET1000 display found by mDNS. The display is driven over SSH and SFTP by its own
    /// ET1000_SFTPClient, which acts on the commands a display supports and ignores the rest.
    /// </summary>
    internal class ET1000_Label : EslLabel
    {
        private readonly ET1000BaseStation Station;
        private readonly List<EslImage> Images = new List<EslImage>();

        public ET1000_Label(ET1000BaseStation station, MAC_Address mac, IPAddress ip, EslVariant variant, string serial)
        {
            Station = station;
            MAC = mac;
            Variant = variant;
            IP = ip;
            Connect();
        }

        #region Display connection
        internal IPAddress IP { get; private set; }

        internal ET1000_SFTPClient SftpClient { get; private set; }

        internal SSHClientPortComm SshClient { get; private set; }

        /// <summary>
        /// Folder of the image files below the player's home, where the player reads nxplay.ini.
        /// </summary>
        internal string ImagePath { get; } = "/";

        /// <summary>
        /// Flags of the command the label waits for; CmdStart is when it was sent.
        /// </summary>
        internal EslCmdFlag WaitResponse { get; set; } = EslCmdFlag.None;

        internal DateTime CmdStart { get; set; }

        /// <summary>
        /// Makes the SFTP and SSH clients for the display's address with the login of the library
        /// settings.
        /// </summary>
        private void Connect()
        {
            string user = Properties.Settings.Default.ET1000LoginName;
            string password = Properties.Settings.Default.ET1000Password;
            SftpClient = new ET1000_SFTPClient(IP.ToString(), user, password);
            SftpClient.UploadCompleteEvent += SftpClient_UploadComplete;
            SshClient = new SSHClientPortComm(IP, 22, user, password);
        }

        /// <summary>
        /// A display found again at another address gets new clients for that address.
        /// </summary>
        internal void UpdateIP(IPAddress ip)
        {
            if (ip.Equals(IP))
                return;
            IP = ip;
            SftpClient.sftpClient_Stop();
            Connect();
        }

        /// <summary>
        /// The files of an image, or a firmware file, are on the display. An image upload ends in
        /// the image-update event; any other upload is reported without a label.
        /// </summary>
        private void SftpClient_UploadComplete(string path)
        {
            bool image = IsBusy;
            if (image)
            {
                WaitResponse &= ~EslCmdFlag.ImageUpdateBusy;
                LastImage = DateTime.UtcNow;
                Station.EnqueueCmd(this, EslCmdId.IMAGE_UPDATE_REQ);
            }
            Station.UploadComplete(path, image ? this : null);
        }

        /// <summary>
        /// Passes a label command to the display's SFTP client; 0 once it is passed on.
        /// </summary>
        private byte Send(EslCmdId CmdId, params byte[] data)
        {
            SftpClient.QueuCommand(new EslCmd(MAC, CmdId, data));
            return 0;
        }
        #endregion

        #region Images
        /// <summary>
        /// The image's ImagePath names a folder holding nxplay.ini and the files it plays.
        /// </summary>
        public void AddImage(EslImage image)
        {
            lock (Images)
            {
                Images.RemoveAll(i => i.ImageId == image.ImageId);
                Images.Add(image);
            }
        }

        /// <summary>
        /// Uploads the folder of the last pending image; false when none is pending or an upload
        /// is still running.
        /// </summary>
        public bool StartImageUpdate(bool DoRefresh)
        {
            EslImage image;
            lock (Images)
            {
                image = Images.FindLast(i => i.IsPending);
                if (image == null || IsBusy)
                    return false;
                image.IsPending = false;
            }
            ImageId = image.ImageId;
            CmdStart = DateTime.UtcNow;
            WaitResponse |= EslCmdFlag.SendImage;
            Station.UploadDirectory(image.ImagePath, this, image.ImageId);
            return true;
        }

        public Bitmap CurrentImage()
        {
            lock (Images)
            {
                return Images.Find(i => i.ImageId == ImageId)?.ImgBitmap;
            }
        }

        public void RemoveImage()
        {
            lock (Images)
            {
                Images.Clear();
            }
        }

        public void RemoveImage(byte ImageId)
        {
            lock (Images)
            {
                Images.RemoveAll(i => i.ImageId == ImageId);
            }
        }

        public bool IsPending
        {
            get
            {
                lock (Images)
                {
                    return Images.Exists(i => i.IsPending);
                }
            }
        }

        public bool HasDefaultImage => !ImageId.HasValue;

        public ushort? ImageId { get; private set; }

        public DateTime LastImage { get; private set; }

        public void RequestErase(Color color, Rectangle rec, byte ImageId) => Send(EslCmdId.IMAGE_CLEAR, ImageId);

        public void RequestImageRefresh() => Send(EslCmdId.IMAGE_REFRESH);

        public void RequestSynchronizedImageUpdate(byte ImageId, byte SeqNr, ushort SyncTime) => Send(EslCmdId.IMAGE_REFRESH, ImageId, SeqNr);

        public byte ImageSectionUpdate(byte SectionID, List<Rectangle> Sections) => Send(EslCmdId.IMAGE_SECTION_CMD, SectionID);
        #endregion

        #region Commands
        /// <summary>
        /// The display runs the reset's command list: it stops the player, drops nxplay.ini and
        /// starts the player again (a factory default reboots instead).
        /// </summary>
        public void RequestReset(EslResetType Type) => Send(EslCmdId.RESET, (byte)Type);

        public void Associate(byte Channel, ushort PanId, ushort LanId) => Send(EslCmdId.ASSOCIATE, Channel);

        /// <summary>
        /// The station's timeout check removes the label and reports it disassociated.
        /// </summary>
        public void Disassociate()
        {
            Status = EslStatus.DISASSOCIATED;
        }

        public void Disassociate(byte NrOfScans) => Disassociate();

        public void ApplySettings() => Send(EslCmdId.LK_SETTINGS_CMD);

        public void RequestSettings() => Send(EslCmdId.INFO);

        public void RequestStatus() => Send(EslCmdId.INFO);

        public void RequestRfTest(ushort time, byte channel, RfTestMode mode) => Send(EslCmdId.RF_TEST, channel, (byte)mode);

        public void RequestRfTest(ushort time, byte channel, RfTestMode mode, byte on_time, byte off_time) => Send(EslCmdId.RF_TEST, channel, (byte)mode, on_time, off_time);

        public void RequestAddressChange(MAC_Address Address) => Send(EslCmdId.ADDR_CHANGE);

        /// <summary>
        /// A display takes its firmware from the station's BeginFirmwareUpdate, never by a label
        /// command, so nothing is queued.
        /// </summary>
        public bool RequestFirmwareUpdate() => false;

        public int FirmwareUpdate() => Station.FirmwareUpdateRequest(this) ? 0 : -1;

        public FirmwareUpdateState UpdateWaveForm(string FileName) => FirmwareUpdateState.FilewareFileNotValid;

        public byte Sound(ushort Duration, SoundVolume Volume, List<ushort> Tones) => Send(EslCmdId.SOUND_CONTROL_CMD, (byte)Volume);

        public byte MidiSound(ushort Duration, SoundVolume Volume, List<EslMidiSoundOptionType> Tones) => Send(EslCmdId.SOUND_CONTROL_CMD, (byte)Volume);

        public byte LedCommand(byte SettingsSetLED, EslLedOptionType? Options, ushort Duration, byte Duty_Cycle, ushort Reps) => Send(EslCmdId.LED_CONTROL_CMD, SettingsSetLED, Duty_Cycle);

        public byte InputResponse(byte Event, byte AckNak, uint SeqNumber, uint Control) => Send(EslCmdId.INPUT_EVENT, Event, AckNak);

        public void UpdateWhiteList(List<EslBaseStation> BaseStations, ushort LanId)
        {
            WhiteListedLanId = LanId;
        }

        public void SetLanId()
        {
            WhiteListedLanId = Station.LanId;
        }

        public void ClearLanId()
        {
            WhiteListedLanId = null;
        }

        /// <summary>
        /// Drops the display's queued jobs and the command the label waits for.
        /// </summary>
        public void Purge()
        {
            SftpClient.Purge(this);
            WaitResponse = EslCmdFlag.None;
        }

        public void Purge(EslCmdType CmdType) => Purge();
        #endregion

        #region State
        public EslBaseStation BaseStation => Station;

        public MAC_Address MAC { get; }

        public EslStatus Status { get; set; } = EslStatus.UNKNOWN;

        public EslVariant Variant { get; set; }

        public string Version { get; set; }

        public string SubVersion { get; } = null;

        public int Width => EslVariantInfo.Info(Variant).Width;

        public int Height => EslVariantInfo.Info(Variant).Height;

        /// <summary>
        /// Set by the station each time it finds the display again.
        /// </summary>
        public DateTime LastPoll { get; internal set; }

        /// <summary>
        /// Seconds between the station's discovery runs, which stand for the display's polls.
        /// </summary>
        public ushort ActivePollInterval { get; } = 20;

        public ushort? PollTimeout { get; set; }

        public bool ForwardPolls { get; set; }

        public bool IsBusy => (WaitResponse & EslCmdFlag.ImageUpdateBusy) != 0;

        public bool IsFirmwareDirty => (WaitResponse & EslCmdFlag.FirmwareUpdateRequest) != 0;

        public bool HasInfo { get; } = false;

        public DateTime LastInfo { get; } = DateTime.MinValue;

        public ushort? AssociateInterval { get; set; }

        public ushort? PollInfoRatio { get; set; }

        public ushort? PollInterval { get; set; }

        public bool Syncronized { get; set; }

        public bool Encrypted { get; set; }

        public EslDisplayOptionType? DisplayOptions { get; set; }

        public EslLedOptionType? LedOptions { get; set; }

        public EslScanChannelType? ScanChannels { get; set; }

        public byte? TemperatureSetting { get; set; }

        public EslNfcOptionType? NfcOptions { get; set; }

        public EslPowerSavingType? PowerSaving { get; set; }

        public ushort? WhiteListedLanId { get; private set; }

        /// <summary>
        /// A display reports no battery, temperature, boot count or link quality.
        /// </summary>
        public float? BatteryVoltage { get; } = null;

        public BatteryLevels? BatteryStatus { get; } = null;

        public ushort? BootCounter { get; } = null;

        public sbyte? Temperature { get; } = null;

        public int? lqi { get; } = null;

        public int? lqi_rx { get; } = null;
        #endregion

        public override string ToString()
        {
            return MAC.ToString();
        }

        public void Dispose()
        {
            SftpClient.sftpClient_Stop();
        }
    }
}
