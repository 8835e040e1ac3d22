/*
 * Keeps a shared table of base stations found on the network, keyed by the 64-bit MAC value, from
 * two sources. A repeating thread-pool timer first runs a Zeroconf query for the EBS service type
 * and then an EBSfinder scan, turning each reply into a BasestationInfo. Start begins or resumes
 * polling, Stop pauses it, and Reset empties the table. Every read-modify-write of the table is
 * done under a lock on the dictionary itself.
 */
namespace Mivanix.EslControl {
    using System.Windows.Forms;
    using System;
    using System.Windows.Forms.VisualStyles;
    using System.ComponentModel;
    using System.Collections.Generic;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Diagnostics;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using Zeroconf;

    public class EBSDiscovery {

        /// <summary>
        /// Created by the first Start call and reused afterwards, so repeated Start and Stop calls
        /// never build a second timer.
        /// </summary>
        private static System.Threading.Timer ServiceBrowserCheck = null;

        /// <summary>
        /// Callers that read or enumerate this dictionary should lock on it, as the timer callback
        /// changes it from thread-pool threads.
        /// </summary>
        static public Dictionary<ulong, BasestationInfo> DiscoveredList = new Dictionary<ulong, BasestationInfo>();

        public static void Reset() {
            lock (DiscoveredList) {
                DiscoveredList.Clear();
            }
        }

        /// <summary>
        /// The first poll runs 1000 ms after the call and later polls run every 5000 ms, both for a
        /// new timer and for a resumed one.
        /// </summary>
        public static void Start() {
            if (ServiceBrowserCheck == null)
                ServiceBrowserCheck = new System.Threading.Timer(new TimerCallback(ServiceBrowserCheckTimer), null, 1000, 5000);
            else
                ServiceBrowserCheck?.Change(1000, 5000);
        }

        public static void Stop() {
            // A due time and period of -1 turn the timer off without releasing it, so Start can
            // resume it later.
            ServiceBrowserCheck?.Change(-1, -1);
        }

        public static void Dispose() {
            ServiceBrowserCheck.Dispose();
        }

        /// <summary>
        /// Zeroconf results are stored first and EBSfinder results second, so a station found both
        /// ways ends with the EBSfinder data but keeps the Zeroconf flag and name. The method is
        /// async void, so callbacks may overlap, and each source has its own try block so a failure
        /// in one still lets the other run.
        /// </summary>
        static async private void ServiceBrowserCheckTimer(object state) {
            try {
                var results = await ZeroconfResolver.ResolveAsync("_mivanix-ebs-service._tcp.local.");
                if (results.Count > 0) {
                    foreach (var result in results) {
                        Service_Resolved(result);
                    }
                }
            }
            catch (Exception e) {
                Trace.WriteLine(e.Message);
            }
            try {
                var EbsList = EBSfinder.Discover();
                foreach (var ebs in EbsList) {
                    try {
                        String serial;
                        // Drops the first four characters of the MAC text and reads the rest as
                        // hex. EBS50 units halve that number: a remainder of "00C8" (200) gives
                        // "000100" for an EBS50 and "000200" for other variants.
                        if(ebs.Variant == EslBaseStationVariant.EBS50)
                        {
                            serial = string.Format("{0:000000}", long.Parse(ebs.Mac.ToString().Substring(4), System.Globalization.NumberStyles.HexNumber) / 2);
                        }
                        else
                        {
                            serial = string.Format("{0:000000}", long.Parse(ebs.Mac.ToString().Substring(4), System.Globalization.NumberStyles.HexNumber));
                        }

                        // The version gets an "IBU" prefix for EBS40, "IBM" for EBS30, and "IBG"
                        // for any other variant.
                        BasestationInfo BaseStation = new BasestationInfo {
                            Name = ebs.Name,
                            Serial = serial,
                            Variant = ebs.Variant,
                            MAC = ebs.Mac,
                            IpAddress = ebs.IpAddr,
                            Port = ebs.Port,
                            LanId = string.Format("{0:X04}", ebs.LanID),
                            PanId = string.Format("{0:X04}", ebs.PanID),
                            Channel = ebs.Channel,
                            Version = ebs.Variant == EslBaseStationVariant.EBS40 ? "IBU" + ebs.Version : ebs.Variant == EslBaseStationVariant.EBS30 ? "IBM" + ebs.Version : "IBG" + ebs.Version,
                            LastPoll = DateTime.Now,
                            Connected = false,
                            FromZeroConf = false
                        };

                        lock (DiscoveredList) {
                            if (DiscoveredList.ContainsKey(ebs.Mac.Int64)) {
                                // If Zeroconf reported this MAC first, its flag and display name
                                // are carried into the replacement entry.
                                if (DiscoveredList[ebs.Mac.Int64].FromZeroConf) {
                                    BaseStation.FromZeroConf = true;
                                    BaseStation.Name = DiscoveredList[ebs.Mac.Int64].Name;
                                }
                                DiscoveredList[ebs.Mac.Int64] = BaseStation;           // replace
                            }
                            else
                                DiscoveredList.Add(ebs.Mac.Int64, BaseStation);      // add
                        }

                    }
                    catch (Exception e) {
                        Trace.WriteLine(e.Message);
                    }
                }
            }
            catch (Exception e) {
                Trace.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Builds one entry for each property dictionary of each advertised service. A Zeroconf
        /// entry always replaces any existing entry with the same MAC.
        /// </summary>
        static private void Service_Resolved(IZeroconfHost zeroconfHost) {
            IPAddress IpAddr;
            // Hosts whose address text is not a valid IP address are skipped entirely.
            if (!IPAddress.TryParse(zeroconfHost.IPAddress, out IpAddr))
                return;

            foreach (KeyValuePair<string, IService> service in zeroconfHost.Services) {
                foreach (IReadOnlyDictionary<String, String> properties in service.Value.Properties) {
                    var Mac = new MAC_Address();
                    String BaseVersion = null;
                    String BaseSerialNumber = "";
                    EslBaseStationVariant BaseVariant = EslBaseStationVariant.UNKNOWN;
                    String PanIdStr = "";
                    String LanIdStr = "";
                    UInt16 Channel = 0;
                    UInt16 Port = 443;
                    // Keys are handled in the order they are listed, and a key with an empty value
                    // is skipped so its default stays. Because "serial" and "mac" both set the
                    // serial, whichever comes later wins, except that a serial containing "000000"
                    // is ignored.
                    foreach (string key in properties.Keys) {
                        string val;
                        if (!properties.TryGetValue(key, out val))
                            continue;
                        if (string.IsNullOrEmpty(val))
                            continue;

                        switch (key.ToLower()) {
                            case "serial":
                                if (!val.Contains("000000")) BaseSerialNumber = val;
                                break;
                            case "mac":
                                Mac = new MAC_Address(val);
                                // Uses the same halving rule as the EBS50 path in the timer
                                // callback, whatever model the host reports.
                                BaseSerialNumber = string.Format("{0:000000}", long.Parse(Mac.ToString().Substring(4), System.Globalization.NumberStyles.HexNumber) / 2);
                                break;
                            case "model":
                                if (val.IndexOf("EBS-50") >= 0) {
                                    BaseVariant = EslBaseStationVariant.EBS50;
                                    // Takes the text from seven characters past "EBS-50" only if
                                    // no version was seen yet and there is such text. A later
                                    // "version" key still overwrites it.
                                    if (BaseVersion == null && val.Length > val.IndexOf("EBS-50") + 7) BaseVersion = val.Substring(val.IndexOf("EBS-50") + 7);
                                }
                                else if (val.IndexOf("EBS") >= 0) {
                                    // Parses the whole model string as a variant name. If parsing
                                    // fails, the out parameter gets the enum's default value
                                    // instead of staying UNKNOWN.
                                    Enum.TryParse(val, out BaseVariant);
                                }
                                break;
                            case "panid":
                                PanIdStr = val.ToUpper();
                                break;
                            case "lanid":
                                LanIdStr = val.ToUpper();
                                break;
                            case "channel":
                                // If parsing fails, the channel is left at 0, the same as when the
                                // key is missing.
                                UInt16.TryParse(val, out Channel);
                                break;
                            case "port":
                                // A non-numeric port leaves 0.
                                UInt16.TryParse(val, out Port);
                                break;
                            case "version":
                                BaseVersion = val;
                                break;
                        }
                    }

                    // Port stays 443 when no "port" key is present, and Version stays null when
                    // neither a "version" key nor usable model text was seen.
                    var BaseStation = new BasestationInfo {
                        Name = zeroconfHost.DisplayName,
                        Serial = BaseSerialNumber,
                        Variant = BaseVariant,
                        MAC = Mac,
                        IpAddress = IpAddr,
                        Port = Port,
                        LanId = LanIdStr,
                        PanId = PanIdStr,
                        Channel = Channel,
                        Version = BaseVersion,
                        LastPoll = DateTime.Now,
                        Connected = false,
                        FromZeroConf = true
                    };

                    lock (DiscoveredList) {
                        if (DiscoveredList.ContainsKey(Mac.Int64))
                            DiscoveredList[Mac.Int64] = BaseStation;           // replace
                        else
                            DiscoveredList.Add(Mac.Int64, BaseStation);      // add
                    }
                }
            }
        }
    }
}
