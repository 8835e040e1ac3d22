// Stand-in for a device's mDNS responder (an EBS base station or an ET1000 display), which can't be
// had here: advertises one service instance with its TXT properties, done on Makaretu.Dns.Multicast.
using System;
using System.Linq;
using System.Net;
using System.Threading;
using Makaretu.Dns;

namespace Discovery
{
    internal static class Advertiser
    {
        /// <summary>
        /// mdns TYPE INSTANCE PORT ADDRESS [KEY=VALUE ...], e.g.
        /// mdns _mivanix-ebs-service._tcp.local. EBS50-1 8080 10.57.0.2 mac=00:12:4B:12:34:56 model=EBS-50.
        /// Answers PTR, SRV, TXT and A queries until the process is ended.
        /// </summary>
        internal static void Run(string[] args)
        {
            // The profile adds the domain, always "local".
            string type = args[1].TrimEnd('.');
            var profile = new ServiceProfile(args[2], type.Substring(0, type.LastIndexOf('.')), ushort.Parse(args[3]),
                                             new[] { IPAddress.Parse(args[4]) });
            foreach (string property in args.Skip(5))
            {
                int i = property.IndexOf('=');
                profile.AddProperty(i < 0 ? property : property.Substring(0, i), i < 0 ? "" : property.Substring(i + 1));
            }

            var discovery = new ServiceDiscovery();
            discovery.Advertise(profile);
            Console.WriteLine("mdns: advertising " + profile.FullyQualifiedName + " at " + args[4] + ":" + args[3]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
