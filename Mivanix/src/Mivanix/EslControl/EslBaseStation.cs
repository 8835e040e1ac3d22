/*
 * Contract for a base station: it is started and stopped, configured with radio settings, and
 * reports back through events. Settings come in pairs: a settable value such as Channel, PanId,
 * LanId or Name, next to a Current-prefixed counterpart. Firmware upload reports its progress
 * through a callback. Label polls, associations, inputs, errors and image updates each arrive as
 * EslEventArgs on their own event.
 */
using System;
using System.Net;

namespace Mivanix.EslControl
{
    /// <summary>
    /// A base station that relays commands between the network controller and the ESLs.
    /// </summary>
    public interface EslBaseStation : IDisposable, IComparable
    {
        IPAddress IpAddress { get; set; }

        /// <summary>
        /// UpdateProgress receives the update parameters, a FirmwareUpdateState and a uint
        /// progress; the UploadProgress state documents that value as a percentage.
        /// </summary>
        void BeginFirmwareUpdate(string name, FirmwareUpdateProgress UpdateProgress);

        int ReactivateESLs(bool enable, int time);

        int ReactivateESLs(bool enable, int time, MAC_Address RangeStart, MAC_Address RangeEnd, EslVariant Variant);

        int RfTestmode(ushort time, byte channel, RfTestMode mode);

        /// <summary>
        /// on_time and off_time matter for TX_NONSTOP_RANDOM, which RfTestMode documents as keyed
        /// by these times when both are given.
        /// </summary>
        int RfTestmode(ushort time, byte channel, RfTestMode mode, byte on_time, byte off_time);

        ushort? CurrentChannel { get; }

        ushort? CurrentPanId { get; }

        ushort? CurrentLanId { get; }

        /// <summary>
        /// Settable counterpart of the read-only CurrentChannel; both are nullable.
        /// </summary>
        ushort? Channel { get; set; }

        bool Connected { get; }

        int Count { get; }

        bool EnableEncryption(byte[] Key);

        bool DisableEncryption(byte[] Key);

        int HeapMemoryLeft { get; }

        bool StopThreads { get; set; }

        /// <summary>
        /// All notifications, from resets and connection changes to label polls and RF tests, share
        /// the EventHandler&lt;EslEventArgs&gt; shape, so one handler can serve several.
        /// </summary>
        event EventHandler<EslEventArgs> BaseStationResetEvent;
        event EventHandler<EslEventArgs> BaseStationConnectionEvent;
        event EventHandler<EslEventArgs> BaseStationTimeoutEvent;
        event EventHandler<EslEventArgs> EslAssociateEvent;
        event EventHandler<EslEventArgs> EslCommandEvent;
        event EventHandler<EslEventArgs> EslErrorEvent;
        event EventHandler<EslEventArgs> EslFirmwareUpdateEvent;
        event EventHandler<EslEventArgs> EslImageUpdateEvent;
        event EventHandler<EslEventArgs> EslImageUpdateRequestEvent;
        event EventHandler<EslEventArgs> EslPollEvent;
        event EventHandler<EslEventArgs> EslReactivateEvent;
        event EventHandler<EslEventArgs> EslInputEvent;
        event EventHandler<EslEventArgs> EslRfTestEvent;

        string[] GetStats();

        MAC_Address MAC { get; set; }

        MAC_Address CurrentMacAddress { get; set; }

        string Name { get; set; }

        string CurrentName { get; }

        ushort? PanId { get; set; }

        ushort? LanId { get; set; }

        ushort Port { get; set; }

        void Purge();

        bool Scan(ref byte[] data);

        bool Scan(int start, int end, ref byte[] data);

        void SendReset();

        void Start();

        void Stop();

        void DisassociateAllLabels();

        int RequestEslList();

        bool DynamicPollIntervals { get; set; }

        bool CurrentDynamicPollIntervals { get; }

        string Version { get; }

        bool HasFirmwareLoaded { get; }

        string FirmwareLoaded { get; }

        EslVariant FirmwareVariantLoaded { get; }

        string LoadedFirmwareVersion { get; }

        EslLoadVars EslLoadConfig { get; set; }

        string ToString();

        /// <summary>
        /// EslBaseStationVariant values are character codes, so EBS30 is 'M' (77) while UNKNOWN is
        /// 0.
        /// </summary>
        EslBaseStationVariant Variant { get; }

        string VariantAsText { get; }

        int EncryptionStatus { get; }

        string FirmwareUpdateStatus { get; set; }

        int FirmwareUpdateProgress { get; set; }

        bool EnergyScanning { get; set; }

        bool Reactivating { get; set; }
    }
}
