namespace Mivanix.EslControl {
    using System;
    using System.Net;

    /// <summary>
    /// One entry of EBSDiscovery's table: a base station found by mDNS or by EBSfinder.
    /// </summary>
    public class BasestationInfo {
        public string Name { get; set; }
        public string Serial { get; set; }
        public EslBaseStationVariant Variant { get; set; }
        public MAC_Address MAC { get; set; }
        public IPAddress IpAddress { get; set; }
        public ushort Port { get; set; }
        public string LanId { get; set; }
        public string PanId { get; set; }
        public UInt16 Channel { get; set; }
        public string Version { get; set; }
        public DateTime LastPoll { get; set; }
        public bool Connected { get; set; }
        public bool FromZeroConf { get; set; }
    }
}
