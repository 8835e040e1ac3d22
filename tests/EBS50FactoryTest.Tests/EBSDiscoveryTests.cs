using System;
using System.Collections.Generic;
using System.Threading;
using Mivanix.EslControl;
using Xunit;

namespace EBS50FactoryTest.Tests
{
    /// <summary>
    /// Runs EBSDiscovery's own timer against the discovery stand-ins of the test network until
    /// both stations are in the table, lets the running pass end, and keeps a copy of the table.
    /// </summary>
    public class DiscoveryPass
    {
        public readonly Dictionary<ulong, BasestationInfo> Table;

        private static void Until(Func<Dictionary<ulong, BasestationInfo>, bool> condition)
        {
            SpinWait.SpinUntil(() => { lock (EBSDiscovery.DiscoveredList) return condition(EBSDiscovery.DiscoveredList); }, 20000);
        }

        public DiscoveryPass()
        {
            EBSDiscovery.Start();
            Until(list => list.ContainsKey(EBSDiscoveryTests.BothWays) && list.ContainsKey(EBSDiscoveryTests.MdnsOnly) &&
                          list.ContainsKey(EBSDiscoveryTests.BareModel));
            EBSDiscovery.Stop();
            // A pass ends with EBSfinder's merge (the only source of port 8080), after the mDNS entries.
            Until(list => list[EBSDiscoveryTests.BothWays].Port == 8080 &&
                          list[EBSDiscoveryTests.BothWays].LastPoll >= list[EBSDiscoveryTests.MdnsOnly].LastPoll);
            lock (EBSDiscovery.DiscoveredList)
                Table = new Dictionary<ulong, BasestationInfo>(EBSDiscovery.DiscoveredList);
        }
    }

    public class EBSDiscoveryTests : IClassFixture<DiscoveryPass>
    {
        // The stations that stubs/testnet.d/10-discovery.sh publishes: one answers EBSfinder and
        // is advertised by mDNS, the others are only advertised.
        internal const ulong BothWays = 0x00124B0000123456, MdnsOnly = 0x00124B0000654321, BareModel = 0x00124B0000ABCDEF;
        private readonly Dictionary<ulong, BasestationInfo> table;

        public EBSDiscoveryTests(DiscoveryPass pass)
        {
            table = pass.Table;
        }

        [Fact]
        public void StationFoundBothWaysKeepsMdnsName()
        {
            BasestationInfo station = table[BothWays];
            Assert.Equal("EBS50-TEST1", station.Name);
            Assert.True(station.FromZeroConf);
            Assert.Equal(8080, station.Port);      // from the EBSfinder pass; mDNS has no port key
            Assert.Equal(Environment.GetEnvironmentVariable("MVX_DEV_IP"), station.IpAddress.ToString());
        }

        [Fact]
        public void Ebs50SerialIsHalved()
        {
            Assert.Equal(EslBaseStationVariant.EBS50, table[BothWays].Variant);
            Assert.Equal("596523", table[BothWays].Serial);
        }

        [Fact]
        public void EmptyTxtValueKeepsDefault()
        {
            Assert.Equal("IBG1.06", table[MdnsOnly].Version);
        }

        [Fact]
        public void ModelWithoutVersionTextIsListed()
        {
            Assert.Equal(EslBaseStationVariant.EBS50, table[BareModel].Variant);
            Assert.Null(table[BareModel].Version);
        }

        [Fact]
        public void SerialWithSixZerosIsIgnored()
        {
            Assert.Equal("3318160", table[MdnsOnly].Serial);
        }

        [Fact]
        public void ResetClearsTable()
        {
            lock (EBSDiscovery.DiscoveredList)
                Assert.NotEmpty(EBSDiscovery.DiscoveredList);
            EBSDiscovery.Reset();
            lock (EBSDiscovery.DiscoveredList)
                Assert.Empty(EBSDiscovery.DiscoveredList);
        }
    }
}
