/*
 * Runs EBSfinder, Locator and ZeroconfResolver over a real network. MVX_DEV_IP gives the address
 * of a device namespace that answers discovery, and MVX_HOST_IP gives this host's address. The
 * static LocatorStation field starts one Locator for the class, for an EBS50 station registered on
 * the host address; it answers probes on port 8723. Discover and Scan are checked against the
 * device's known answer, and the Locator's reply is parsed back with EBSboardInfo. The mDNS browse
 * is checked for one advertised type and one that nobody offers.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zeroconf;

namespace Mivanix.EslControl.Tests
{
    /// <summary>
    /// EBSfinder, Locator and ZeroconfResolver against the stand-ins that stubs/testnet.d/10-discovery.sh
    /// starts in the device namespace (the tests run inside stubs/testnet.sh).
    /// </summary>
    public class DiscoveryTests
    {
        const string EbsService = "_mivanix-ebs-service._tcp.local.";
        /// <summary>
        /// IPAddress.Parse throws when a variable is unset, which makes type initialisation fail,
        /// so every test in the class fails.
        /// </summary>
        static readonly IPAddress Device = IPAddress.Parse(Environment.GetEnvironmentVariable("MVX_DEV_IP"));
        static readonly IPAddress Host = IPAddress.Parse(Environment.GetEnvironmentVariable("MVX_HOST_IP"));

        /// <summary>
        /// The station the EBSfinder responder of 10-discovery.sh answers for.
        /// </summary>
        static void AssertResponderStation(EBSfinder.EBSboardInfo ebs)
        {
            Assert.Equal("EBS50-FINDER1", ebs.Name);
            Assert.Equal(EslBaseStationVariant.EBS50, ebs.Variant);
            Assert.Equal(0x00124B0000123456UL, ebs.Mac.Int64);
            Assert.Equal(Device, ebs.IpAddr);
            Assert.Equal(Device, ebs.ClientIpAddr);
            Assert.Equal(8080, ebs.Port);
            Assert.Equal(0x1A2B, ebs.PanID);
            Assert.Equal(0x0042, ebs.LanID);
            Assert.Equal(15, ebs.Channel);
            Assert.Equal("1.05_eth", ebs.Version);
        }

        /// <summary>
        /// Each station answers twice (broadcast and subnet broadcast): the responder in the device
        /// namespace on port 23 and this host's Locator on 8723.
        /// </summary>
        [Fact]
        public void Discover_FindsEachStationOnceSortedByName()
        {
            // Reading LocatorStation makes sure the static initialiser has started the Locator
            // before Discover sends its probes.
            Assert.NotNull(LocatorStation);
            var found = EBSfinder.Discover();
            // The names sort EBS50-FINDER1 before LOCATOR-1, so found[0] is the device's station.
            Assert.Equal(new[] { "EBS50-FINDER1", "LOCATOR-1" }, found.Select(ebs => ebs.Name));
            AssertResponderStation(found[0]);
        }

        [Fact]
        public void Scan_FindsStationAndSkipsNonAddress()
        {
            // The string that is not an address produces neither an entry nor an exception; only
            // the device address yields a station.
            AssertResponderStation(Assert.Single(EBSfinder.Scan(new StringCollection { "no-such-station", Device.ToString() })));
        }

        [Fact]
        public void CancelDiscover_StopsRun()
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The one-shot timer calls CancelDiscover on a pool thread after 200 ms while Discover
            // blocks this thread. Disposing the timer after Discover returns prevents any further
            // callback.
            using (new Timer(_ => EBSfinder.CancelDiscover(), null, 200, Timeout.Infinite))
                EBSfinder.Discover();
            Assert.InRange(watch.ElapsedMilliseconds, 0, 1000);  // a whole run waits four times 500 ms
        }

        static readonly EslBaseStation LocatorStation = StartLocator();

        static EslBaseStation StartLocator()
        {
            // Channel 25 and the EBS50Information values set here are the values the Locator is
            // expected to send back, as checked in Locator_AnswersProbeWithStationValues.
            EslBaseStation station = EslNetworkController.AddBaseStation(EslBaseStationVariant.EBS50, Host);
            ((EbsBaseStation)station).CurrentChannel = 25;
            EslNetworkController.EBS50Information = new EBS50Info("LOCATOR-1", 8443, "IBG1.07_wlan", "00124BABCDEF");
            Locator.Init(station);
            return station;
        }

        /// <summary>
        /// Sends EBSfinder's probe to the Locator on this host and returns its answer.
        /// </summary>
        static byte[] AskLocator()
        {
            Assert.NotNull(LocatorStation);
            using (UdpClient udp = new UdpClient())
            {
                // Without the 2 s timeout, Receive would block forever; with it, a silent Locator
                // makes Receive throw a SocketException.
                udp.Client.ReceiveTimeout = 2000;
                // The probe goes to loopback, so only this host's Locator answers it.
                udp.Send(new byte[] { 0xFF, 0x04, 0x02, 0xFB }, 4, new IPEndPoint(IPAddress.Loopback, 8723));
                IPEndPoint from = null;
                return udp.Receive(ref from);
            }
        }

        [Fact]
        public void Locator_AnswersProbeWithStationValues()
        {
            byte[] reply = AskLocator();
            EBSfinder.EBSboardInfo ebs = new EBSfinder.EBSboardInfo(IPAddress.Loopback, reply);

            Assert.Equal(69, reply.Length);
            Assert.Equal("LOCATOR-1", ebs.Name);
            Assert.Equal(EslBaseStationVariant.EBS50, ebs.Variant);
            // The sender is loopback, yet ClientIpAddr is the host address, so the value comes
            // from the reply's content.
            Assert.Equal(Host, ebs.ClientIpAddr);
            // The 12-digit MAC "00124BABCDEF" given to EBS50Info reads back as 0x00124B0000ABCDEF.
            Assert.Equal(0x00124B0000ABCDEFUL, ebs.Mac.Int64);
            Assert.Equal(8443, ebs.Port);
            Assert.Equal(25, ebs.Channel);
            // The "IBG" prefix given to EBS50Info is not part of the parsed version, which leaves
            // "1.07_wlan".
            Assert.Equal("1.07_wlan", ebs.Version);
        }

        [Fact]
        public void Reply_WithBadChecksum_IsRejected()
        {
            byte[] reply = AskLocator();
            // Adding one to the byte at index 20 makes the checksum fail, and the constructor
            // throws an ArgumentException.
            reply[20]++;
            Assert.Throws<ArgumentException>(() => new EBSfinder.EBSboardInfo(IPAddress.Loopback, reply));
        }

        [Fact]
        public async Task ResolveAsync_ReturnsAdvertisedHostsWithProperties()
        {
            // ResolveAsync listens for about 2 s, so this test takes at least that long.
            var hosts = await ZeroconfResolver.ResolveAsync(EbsService);

            IZeroconfHost host = hosts.Single(h => h.DisplayName == "EBS50-TEST1");
            Assert.Equal(Device.ToString(), host.IPAddress);
            IService service = host.Services[EbsService];
            Assert.Equal(8080, service.Port);
            // Each TXT record gives one property dictionary, and exactly one record is expected
            // here.
            var properties = Assert.Single(service.Properties);
            Assert.Equal("00:12:4B:12:34:56", properties["mac"]);
            Assert.Equal("EBS-50 IBG1.05_eth", properties["model"]);
            Assert.Equal("1A2B", properties["panid"]);
            Assert.Contains(hosts, h => h.DisplayName == "EBS50-TEST2");
        }

        [Fact]
        public async Task ResolveAsync_TypeNobodyOffers_ReturnsEmptyList()
        {
            // When nobody answers, the result is an empty list, not null.
            Assert.Empty(await ZeroconfResolver.ResolveAsync("_nobody-offers._tcp.local."));
        }
    }
}
