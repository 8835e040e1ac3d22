using System;
using System.IO;
using System.Net;

namespace Mivanix.EslControl
{
    /// <summary>
    /// A neighbour (ARP) table entry of this host, read from /proc/net/arp.
    /// </summary>
    internal class IPInfo
    {
        /// <summary>
        /// Hardware address as "aa:bb:cc:dd:ee:ff".
        /// </summary>
        internal string MacAddress { get; private set; }

        /// <summary>
        /// The complete entry of ip, on the network device named device or on any when it is null;
        /// null when there is none.
        /// </summary>
        internal static IPInfo GetIPInfo(IPAddress ip, string device)
        {
            // Columns: IP address, HW type, Flags, HW address, Mask, Device; flag 0x2 = complete.
            foreach (string line in File.ReadAllLines("/proc/net/arp"))
            {
                string[] columns = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (columns.Length >= 6 && columns[0] == ip.ToString() && (Convert.ToInt32(columns[2], 16) & 2) != 0 &&
                    (device == null || columns[5] == device))
                {
                    return new IPInfo { MacAddress = columns[3] };
                }
            }
            return null;
        }
    }
}
