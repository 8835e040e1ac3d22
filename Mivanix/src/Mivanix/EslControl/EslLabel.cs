/*
 * Contract for one electronic shelf label. It exposes nullable settings, requests for images,
 * resets, sounds, LEDs and firmware, and status such as battery, poll times and link quality.
 * Purge clears pending commands, either all of them or one EslCmdType category.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Mivanix.EslControl
{
    /// <summary>
    /// An electronic shelf label handled by a base station.
    /// </summary>
    public interface EslLabel : IDisposable
    {
        void AddImage(EslImage image);

        void ApplySettings();

        ushort? AssociateInterval { get; set; }

        EslBaseStation BaseStation { get; }

        float? BatteryVoltage { get; }

        BatteryLevels? BatteryStatus { get; }

        ushort? BootCounter { get; }

        sbyte? Temperature { get; }

        ushort? WhiteListedLanId { get; }

        Bitmap CurrentImage();

        void Associate(byte Channel, ushort PanId, ushort LanId);

        void Disassociate();

        void Disassociate(byte NrOfScans);

        int FirmwareUpdate();

        EslDisplayOptionType? DisplayOptions { get; set; }

        EslLedOptionType? LedOptions { get; set; }

        bool ForwardPolls { get; set; }

        bool HasInfo { get; }

        bool HasDefaultImage { get; }

        int Width { get; }

        int Height { get; }

        ushort? ImageId { get; }

        DateTime LastPoll { get; }

        DateTime LastInfo { get; }

        DateTime LastImage { get; }

        int? lqi { get; }

        int? lqi_rx { get; }

        MAC_Address MAC { get; }

        ushort? PollInfoRatio { get; set; }

        ushort? PollInterval { get; set; }

        ushort ActivePollInterval { get; }

        bool IsFirmwareDirty { get; }

        bool IsBusy { get; }

        bool IsPending { get; }

        ushort? PollTimeout { get; set; }

        bool Syncronized { get; set; }

        void Purge();

        void Purge(EslCmdType CmdType);

        void RemoveImage();

        void RemoveImage(byte ImageId);

        void RequestErase(Color color, Rectangle rec, byte ImageId);

        void RequestImageRefresh();

        void RequestSynchronizedImageUpdate(byte ImageId, byte SeqNr, ushort SyncTime);

        void RequestReset(EslResetType Type);

        void RequestRfTest(ushort time, byte channel, RfTestMode mode);

        void RequestRfTest(ushort time, byte channel, RfTestMode mode, byte on_time, byte off_time);

        void RequestSettings();

        void RequestStatus();

        void RequestAddressChange(MAC_Address Address);

        bool RequestFirmwareUpdate();

        /// <summary>
        /// SoundVolume numbers fall as the named level rises, from VERY_LOW 32 to HIGH 2.
        /// </summary>
        byte Sound(ushort Duration, SoundVolume Volume, List<ushort> Tones);

        /// <summary>
        /// Each tone holds a note in its low five bits (TONE_MASK 0x1F) plus duration bits, e.g.
        /// C6|HALVE is 0x02|0x40 = 0x42; END is 0xFF.
        /// </summary>
        byte MidiSound(ushort Duration, SoundVolume Volume, List<EslMidiSoundOptionType> Tones);

        /// <summary>
        /// Options packs a mode in bits 4 to 6 (ON 0x10, FLASH 0x20, BY_API 0x40) and a colour in
        /// bits 0 to 2, so ON|RED is 0x11, and masking with COLOR_MASK 0x07 recovers RED.
        /// </summary>
        byte LedCommand(byte SettingsSetLED, EslLedOptionType? Options, ushort Duration, byte Duty_Cycle, ushort Reps);

        byte InputResponse(byte Event, byte AckNak, uint SeqNumber, uint Control);

        byte ImageSectionUpdate(byte SectionID, List<Rectangle> Sections);

        void UpdateWhiteList(List<EslBaseStation> BaseStations, ushort LanId);

        void SetLanId();

        void ClearLanId();

        /// <summary>
        /// Each channel sets the bit whose position equals its number, so CH11|CH26 is
        /// 0x800|0x4000000 = 0x4000800.
        /// </summary>
        EslScanChannelType? ScanChannels { get; set; }

        bool StartImageUpdate(bool DoRefresh);

        EslStatus Status { get; set; }

        byte? TemperatureSetting { get; set; }

        EslNfcOptionType? NfcOptions { get; set; }

        EslPowerSavingType? PowerSaving { get; set; }

        string ToString();

        /// <summary>
        /// The low five bits (VARIANT_MASK) give the model and higher bits its features, e.g.
        /// EE290R = 0x16|HAS_RED 0x20 = 0x36; HAS_YELLOW also sets HAS_RED.
        /// </summary>
        EslVariant Variant { get; set; }

        string Version { get; set; }

        string SubVersion { get; }

        bool Encrypted { get; set; }

        FirmwareUpdateState UpdateWaveForm(string FileName);
    }
}
