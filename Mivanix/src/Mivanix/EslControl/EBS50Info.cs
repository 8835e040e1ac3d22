/*
 * Plain holder for an EBS50/70 endpoint and identity. Only Hostname can change after construction;
 * Port, Version and MAC are get-only and fixed by the constructor, which copies its four arguments
 * as given without checking them.
 */
namespace Mivanix.EslControl
{
    /// <summary>EBS50/70 info
    /// </summary>
    public class EBS50Info
    {
        #region Properties

        /// <summary>Hostname/IP of EBS50/70
        /// </summary>
        public string Hostname { get; set; }

        public int Port { get; }

        public string Version { get; }
        public string MAC { get; }

        #endregion

        #region Constructor
        /// <summary>Constructor
        /// </summary>
        /// <param name="hostname">Hostname</param>
        /// <param name="port">Port</param>
        public EBS50Info(string hostname, int port, string version, string mac)
        {
            Hostname = hostname;
            Port = port;
            Version = version;
            MAC = mac;
        }
        #endregion
    }
}
