/*
 * Runs the RF base station's own commands in the test network: connection and version, settings,
 * reset and reconnect, purge, energy scan, RF test mode, label reactivation and disassociation,
 * load and poll settings, statistics, firmware update and a serial line. Most tests use the
 * fixture's shared station, while the settings, reset, firmware upload and serial tests open a
 * second one with NewStation and stop it in finally. OwnStation is a minimal TCP server on
 * MVX_HOST_IP that answers each command frame through a reply function, so tests can control the
 * replies or take the station away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using static Mivanix.EslControl.Tests.RfStationFixture;

namespace Mivanix.EslControl.Tests
{
    /// <summary>
    /// The RF base station's own jobs against the stand-in station; run in the test network.
    /// </summary>
    [Collection("RfStation")]
    public class RfStationTests
    {
        /// <summary>
        /// One fixture instance is shared by all classes of the collection, so state these tests
        /// change on rf.Station carries over to later tests.
        /// </summary>
        private readonly RfStationFixture rf;

        public RfStationTests(RfStationFixture rf)
        {
            this.rf = rf;
        }

        /// <summary>
        /// Opens another connection to the fixture's port, optionally over the serial device tty,
        /// and waits for it to connect; the caller must Stop it.
        /// </summary>
        private EslBaseStation NewStation(string tty = null)
        {
            EslBaseStation station = EslNetworkController.AddBaseStation(EslBaseStationVariant.EBS30,
                IPAddress.Parse(Environment.GetEnvironmentVariable("MVX_DEV_IP")), ushort.Parse(rf.Env["RFSTATION_PORT"]), null, tty);
            Start(station);
            return station;
        }

        [Fact]
        public void ConnectsAndReadsItsVersion()
        {
            Assert.True(rf.Station.Connected);
            Assert.True(rf.Connections > 0);
            Assert.StartsWith("IBMV00", rf.Station.Version);
        }

        [Fact]
        public void SettingsAreWrittenAndReadBack()
        {
            EslBaseStation station = NewStation();
            try
            {
                // Picks a channel that differs from the current one: 20 becomes 21 and anything
                // else becomes 20, so the write is a real change.
                ushort channel = (ushort)(station.Channel == 20 ? 21 : 20);
                station.Channel = channel;
                station.PanId = (ushort)(station.PanId + 1);
                // The PAN id is read back just after the write and compared again after the other
                // writes, so none of them may change it.
                ushort pan = station.PanId.Value;
                station.LanId = 7;
                station.Name = "Shelf 7";
                station.MAC = new MAC_Address("00124B0000C0FFEE");

                Assert.Equal(channel, station.Channel);
                Assert.Equal(pan, station.PanId);
                Assert.Equal((ushort)7, station.LanId);
                Assert.Equal("Shelf 7", station.Name);
                Assert.Equal("00124B0000C0FFEE", station.MAC.ToLongString());
            }
            finally
            {
                station.MAC = new MAC_Address(rf.Env["RFSTATION_MAC"]);
                station.Stop();
            }
        }

        [Fact]
        public void ResetRestartsAndReconnects()
        {
            EslBaseStation station = NewStation();
            try
            {
                // Any reset event counts; the test waits up to 15 s for it after SendReset, then
                // up to 8 s more for the reconnect.
                Await(station, nameof(station.BaseStationResetEvent), e => true, station.SendReset, 15000);
                Until(() => station.Connected, 8000, "no reconnect after the reset");
            }
            finally
            {
                station.Stop();
            }
        }

        /// <summary>
        /// A station of the test's own on this host's port: it answers each station command with
        /// reply(command), a frame of the same id, and counts the connections it accepts.
        /// </summary>
        private sealed class OwnStation : IDisposable
        {
            internal int Connections;
            internal readonly int Port;
            private readonly TcpListener listener;

            internal OwnStation(Func<BaseStationCmd, byte[]> reply, int port = 0)
            {
                listener = new TcpListener(IPAddress.Parse(Environment.GetEnvironmentVariable("MVX_HOST_IP")), port);
                // ReuseAddress lets a new OwnStation bind the same port right after Dispose; port
                // 0 lets the system choose one, which is read back into Port.
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            TcpClient client = listener.AcceptTcpClient();
                            Interlocked.Increment(ref Connections);
                            new Thread(() => Serve(client, reply)) { IsBackground = true }.Start();
                        }
                    }
                    catch (SocketException) { }     // stopped
                }) { IsBackground = true }.Start();
            }

            private static void Serve(TcpClient client, Func<BaseStationCmd, byte[]> reply)
            {
                using (client)
                {
                    NetworkStream s = client.GetStream();
                    byte[] b = new byte[260];
                    Func<int, int, bool> read = (offset, count) =>
                    {
                        // Reads until count bytes have arrived; a read of zero means the peer
                        // closed, and the lambda returns false.
                        for (int n; count > 0; offset += n, count -= n)
                            if ((n = s.Read(b, offset, count)) <= 0)
                                return false;
                        return true;
                    };
                    try
                    {
                        // A frame is a 3-byte header with the payload length in b[2], then the
                        // payload and two more bytes; for b[2] = 1 the frame is 6 = 5 + 1 bytes,
                        // and 260 fits the longest, 5 + 255.
                        while (read(0, 3) && read(3, b[2] + 2))
                        {
                            byte[] r = reply(new BaseStationCmd(b.Take(5 + b[2]).ToArray()));
                            s.Write(r, 0, r.Length);
                        }
                    }
                    catch (IOException) { }
                }
            }

            public void Dispose()
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// Replies with the command's own id: VERSION gets a fixed four-byte payload, and every
        /// other command gets the single byte 15.
        /// </summary>
        private static byte[] Answer(BaseStationCmd cmd) =>
            new BaseStationCmd(cmd.CmdId, cmd.CmdId == BsCmdId.VERSION ? new byte[] { 0x49, 0x42, 0x4D, 0x56 } : new byte[] { 15 }).ToByteArray();

        [Fact]
        public void ReplyWithOneWrongCrcByteIsRejected()
        {
            using (OwnStation own = new OwnStation(cmd =>
            {
                byte[] r = Answer(cmd);
                // Only the lowest bit of the last byte is flipped, so the frame length stays right
                // and only that byte is off.
                r[r.Length - 1] ^= 0x01;
                return r;
            }))
            {
                EslBaseStation station = EslNetworkController.AddBaseStation(EslBaseStationVariant.EBS30,
                    IPAddress.Parse(Environment.GetEnvironmentVariable("MVX_HOST_IP")), (ushort)own.Port);
                // Started directly rather than through Start, whose version assertion would fail
                // on the rejected reply.
                station.Start();
                try
                {
                    Assert.Throws<BaseStationException>(() => station.Version);
                }
                finally
                {
                    station.Stop();
                }
            }
        }

        [Fact]
        public void ReconnectGoesOnWhileStationIsNotYetBack()
        {
            OwnStation own = new OwnStation(Answer);
            int port = own.Port;
            EslBaseStation station = EslNetworkController.AddBaseStation(EslBaseStationVariant.EBS30,
                IPAddress.Parse(Environment.GetEnvironmentVariable("MVX_HOST_IP")), (ushort)port);
            Start(station);
            try
            {
                // The reset arms the reconnect, 5 s on; the station is gone then and back 8 s on.
                station.SendReset();
                own.Dispose();
                Thread.Sleep(8000);
                // The new server counts connections from zero, so any connection seen here is a
                // reconnect made after the first server was gone.
                using (own = new OwnStation(Answer, port))
                    Until(() => own.Connections > 0, 8000, "no reconnect once the station is back");
            }
            finally
            {
                station.Stop();
            }
        }

        [Fact]
        public void DroppedConnectionReconnects()
        {
            // Writing the file at the path RFSTATION_DROP gives is expected to drop the shared
            // station's connection.
            File.WriteAllText(rf.Env["RFSTATION_DROP"], "");
            Until(() => !rf.Station.Connected, 5000, "the drop was not noticed");
            // The action is empty because the reconnect is already under way; only a connection
            // event seen while Connected is true matches.
            Await(rf.Station, nameof(rf.Station.BaseStationConnectionEvent), e => rf.Station.Connected, () => { }, 10000);
        }

        [Fact]
        public void PurgeEnergyScanAndRfTest()
        {
            rf.Label(rf.LabelMacs[0]);
            rf.Station.Purge();
            byte[] energy = new byte[16];
            Assert.True(rf.Station.Scan(ref energy));
            // energy holds 16 readings, index = channel - 11, so channel 20 maps to index 9; the
            // loudest reading must be on the station's own channel.
            Assert.Equal(rf.Station.Channel - 11, Array.IndexOf(energy, energy.Max()));

            // The radio leaves normal service for the test, so the labels are let go.
            EslEventArgs gone = Await(rf.Station, nameof(rf.Station.EslAssociateEvent), e => e.Disassociated,
                () => Assert.Equal(0, rf.Station.RfTestmode(10, 15, RfTestMode.TX_NONSTOP_RANDOM, 5, 5)));
            // gone is the first disassociation event raised while RfTestmode ran, and RfTestmode
            // itself must return 0.
            Assert.Equal(EslStatus.DISASSOCIATED, gone.esl.Status);
        }

        [Fact]
        public void ReactivatesLabelsInBothForms()
        {
            string mac = rf.LabelMacs[1];
            Assert.NotNull(rf.Station.LanId);
            // First the plain form, then the form limited to the MAC range from the label to
            // itself and variant EE290; both must reactivate exactly this one label.
            foreach (bool ranged in new[] { false, true })
            {
                EslLabel label = rf.Label(mac);
                Await(rf.Station, nameof(rf.Station.EslAssociateEvent), e => e.Disassociated && e.esl == label, label.Disassociate);
                EslEventArgs back = Await(rf.Station, nameof(rf.Station.EslReactivateEvent), e => e.esl.MAC.Equals(label.MAC), () =>
                    Assert.Equal(1, ranged ? rf.Station.ReactivateESLs(true, 30, label.MAC, label.MAC, EslVariant.EE290)
                                           : rf.Station.ReactivateESLs(true, 30)));
                Assert.Equal(EslStatus.REACTIVATED, back.esl.Status);
            }
        }

        [Fact]
        public void MemoryLoadConfigAndDynamicPollIntervals()
        {
            // The free heap value must lie between 1 and 0x20000 (131072).
            Assert.InRange(rf.Station.HeapMemoryLeft, 1, 0x20000);
            rf.Station.EslLoadConfig = new EslLoadVars { MinLoad = 10, MaxLoad = 300 };
            Assert.Equal("10;300", rf.Station.EslLoadConfig.ToString());
            rf.Station.DynamicPollIntervals = false;
            Assert.False(rf.Station.DynamicPollIntervals);
            rf.Station.DynamicPollIntervals = true;
            Assert.True(rf.Station.CurrentDynamicPollIntervals);
        }

        [Fact]
        public void EslListDisassociateAllAndStats()
        {
            foreach (string mac in rf.LabelMacs)
                rf.Label(mac);
            // RequestEslList must report exactly as many labels as the environment lists, all of
            // which have joined above.
            Assert.Equal(rf.LabelMacs.Length, rf.Station.RequestEslList());
            List<string> gone = new List<string>();
            EventHandler<EslEventArgs> h = (s, e) => { if (e.Disassociated) lock (gone) gone.Add(e.esl.MAC.ToLongString()); };
            // The handler is removed right after DisassociateAllLabels returns, so only
            // disassociation events raised before that are collected.
            rf.Station.EslAssociateEvent += h;
            rf.Station.DisassociateAllLabels();
            rf.Station.EslAssociateEvent -= h;
            // gone is the expected superset: every configured label MAC, in the same long form,
            // must have been reported, and extra MACs are allowed.
            Assert.Subset(new HashSet<string>(gone), new HashSet<string>(rf.LabelMacs));
            Assert.Matches(@"Rx +: [1-9]", rf.Station.GetStats()[0]);
        }

        [Fact]
        public void HexFirmwareIsSentAndExecuted()
        {
            EslBaseStation station = NewStation();
            try
            {
                var states = Update(station, HexFile("IBMV0033"), out FirmwareUpdateParams p);
                Assert.True(states.Last() == FirmwareUpdateState.UploadFirmwareComplete, p.Message);
                Assert.Contains(FirmwareUpdateState.UploadProgress, states);
                Assert.Equal("IBMV0033", station.Version);
            }
            finally
            {
                station.Stop();
            }
        }

        [Fact]
        public void InvalidFirmwareFileIsReported()
        {
            string file = Path.Combine(Path.GetTempPath(), "rf_invalid.hex");
            File.WriteAllText(file, "no firmware\n");
            var states = Update(rf.Station, file, out FirmwareUpdateParams p);
            // A file that is not a hex file ends the update at once: the only state reported is
            // UploadError.
            Assert.Equal(FirmwareUpdateState.UploadError, Assert.Single(states));
            Assert.StartsWith("Invalid firmware file", p.Message);
        }

        [Fact]
        public void SerialLineConnects()
        {
            EslBaseStation station = NewStation(rf.Env["RFSTATION_TTY"]);
            try
            {
                Assert.StartsWith("IBMV00", station.Version);
            }
            finally
            {
                station.Stop();
            }
        }
    }
}
