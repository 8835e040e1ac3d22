// Stand-in for the Zeroconf library, which can't be had here: one host found by ZeroconfResolver and
// the services it offers.
using System.Collections.Generic;

namespace Zeroconf
{
    /// <summary>
    /// One advertised service instance: its name, address and services.
    /// </summary>
    public interface IZeroconfHost
    {
        /// <summary>Instance name, e.g. "EBS50-1" of "EBS50-1._mivanix-ebs-service._tcp.local".</summary>
        string DisplayName { get; }

        /// <summary>IPv4 address of the instance's target host, or null when none was answered.</summary>
        string IPAddress { get; }

        /// <summary>Services keyed by service type, as passed to ResolveAsync.</summary>
        IReadOnlyDictionary<string, IService> Services { get; }
    }

    internal class ZeroconfHost : IZeroconfHost
    {
        public string DisplayName { get; set; }
        public string IPAddress { get; set; }
        public IReadOnlyDictionary<string, IService> Services { get; set; }
    }

    internal class Service : IService
    {
        public string Name { get; set; }
        public int Port { get; set; }
        public int Ttl { get; set; }
        public IReadOnlyList<IReadOnlyDictionary<string, string>> Properties { get; set; }
    }
}
