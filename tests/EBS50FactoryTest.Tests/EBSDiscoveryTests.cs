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

        public DiscoveryPass()
        {
            EBSDiscovery.Start();
            for (int i = 0; i < 100; i++)
            {
                Thread.Sleep(200);
                lock (EBSDiscovery.DiscoveredList)
                    if (EBSDiscovery.DiscoveredList.ContainsKey(EBSDiscoveryTests.BothWays) &&
                        EBSDiscovery.DiscoveredList.ContainsKey(EBSDiscoveryTests.MdnsOnly))
                        break;
            }
            EBSDiscovery.Stop();
            Thread.Sleep(6000);
            lock (EBSDiscovery.DiscoveredList)
                Table = new Dictionary<ulong, BasestationInfo>(EBSDiscovery.DiscoveredList);
        }
    }

    public class EBSDiscoveryTests : IClassFixture<DiscoveryPass>
    {
        // The stations that stubs/testnet.d/10-discovery.sh publishes: one answers EBSfinder and
        // is advertised by mDNS, the other is only advertised.
        internal const ulong BothWays = 0x00124B0000123456, MdnsOnly = 0x00124B0000654321;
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
            Assert.Equal(8080, station.Port);      // only the EBSfinder pass sets the port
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
