// Stand-in for the Zeroconf library, which can't be had here: browses one service type over mDNS,
// done on Makaretu.Dns.Multicast.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Makaretu.Dns;
using DnsMessage = Makaretu.Dns.Message;

namespace Zeroconf
{
    /// <summary>
    /// Finds the instances of a service type by mDNS.
    /// </summary>
    public static class ZeroconfResolver
    {
        /// <summary>
        /// How long one browse listens for answers.
        /// </summary>
        private static readonly TimeSpan ScanTime = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Asks for the instances of the service type (PTR), then for each instance's SRV and TXT
        /// and for the A record of its target, and collects the answers for about 2 s. Returns one
        /// host per instance that answered its SRV; an empty list when nobody answers.
        /// </summary>
        /// <param name="protocol">Service type, e.g. "_mivanix-ebs-service._tcp.local."</param>
        public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(string protocol)
        {
            var serviceName = new DomainName(protocol.TrimEnd('.'));
            var records = new List<ResourceRecord>();
            var asked = new HashSet<DomainName>();

            using (var mdns = new MulticastService())
            {
                mdns.AnswerReceived += (sender, e) =>
                {
                    lock (records)
                    {
                        records.AddRange(e.Message.Answers.Concat(e.Message.AdditionalRecords));
                        var query = new DnsMessage();
                        foreach (var ptr in records.OfType<PTRRecord>().Where(r => r.Name == serviceName && asked.Add(r.DomainName)))
                        {
                            query.Questions.Add(new Question { Name = ptr.DomainName, Type = DnsType.SRV });
                            query.Questions.Add(new Question { Name = ptr.DomainName, Type = DnsType.TXT });
                        }
                        foreach (var srv in records.OfType<SRVRecord>().Where(r => asked.Contains(r.Name) && asked.Add(r.Target)))
                        {
                            if (!records.OfType<ARecord>().Any(r => r.Name == srv.Target))
                                query.Questions.Add(new Question { Name = srv.Target, Type = DnsType.A });
                        }
                        if (query.Questions.Count > 0)
                            mdns.SendQuery(query);
                    }
                };
                mdns.Start();
                mdns.SendQuery(serviceName, type: DnsType.PTR);
                await Task.Delay(ScanTime).ConfigureAwait(false);
                mdns.Stop();
            }

            lock (records)
            {
                var hosts = new List<IZeroconfHost>();
                foreach (var instance in records.OfType<PTRRecord>().Where(r => r.Name == serviceName).Select(r => r.DomainName).Distinct())
                {
                    var srv = records.OfType<SRVRecord>().LastOrDefault(r => r.Name == instance);
                    if (srv == null)
                        continue;
                    var address = records.OfType<ARecord>().LastOrDefault(r => r.Name == srv.Target);
                    var properties = records.OfType<TXTRecord>().Where(r => r.Name == instance).Distinct()
                                            .Select(r => ReadProperties(r.Strings)).ToList();
                    var service = new Service
                    {
                        Name = instance.ToString(),
                        Port = srv.Port,
                        Ttl = (int)srv.TTL.TotalSeconds,
                        Properties = properties
                    };
                    hosts.Add(new ZeroconfHost
                    {
                        DisplayName = instance.Labels[0],
                        IPAddress = address?.Address.ToString(),
                        Services = new Dictionary<string, IService> { { protocol, service } }
                    });
                }
                return hosts;
            }
        }

        /// <summary>
        /// TXT strings "key=value" as a dictionary; a key without '=' gets an empty value and only
        /// the first of a repeated key counts.
        /// </summary>
        private static Dictionary<string, string> ReadProperties(IEnumerable<string> strings)
        {
            var properties = new Dictionary<string, string>();
            foreach (string s in strings)
            {
                int i = s.IndexOf('=');
                string key = i < 0 ? s : s.Substring(0, i);
                if (!properties.ContainsKey(key))
                    properties.Add(key, i < 0 ? "" : s.Substring(i + 1));
            }
            return properties;
        }
    }
}
