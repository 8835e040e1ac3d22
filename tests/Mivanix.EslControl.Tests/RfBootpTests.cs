using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary>
    /// EBS30 firmware image over bootp_server (MPACKET, BOOTP, TFTP) against the RF stand-in's
    /// bootloader side; run in the test network.
    /// </summary>
    [Collection("RfStation")]
    public class RfBootpTests
    {
        private static string Image(string version)
        {
            byte[] b = new byte[5000];
            new Random(1).NextBytes(b);
            Encoding.ASCII.GetBytes(version).CopyTo(b, 288);
            string file = Path.Combine(Path.GetTempPath(), "rfbootp_" + version + ".bin");
            File.WriteAllBytes(file, b);
            return file;
        }

        private static List<FirmwareUpdateState> Update(EslBaseStation station, string file, out FirmwareUpdateParams last)
        {
            var states = new List<FirmwareUpdateState>();
            var done = new ManualResetEventSlim();
            FirmwareUpdateParams end = null;
            station.BeginFirmwareUpdate(file, (p, state, progress) =>
            {
                lock (states)
                    states.Add(state);
                if (state != FirmwareUpdateState.UploadProgress)
                {
                    end = p;
                    done.Set();
                }
            });
            Assert.True(done.Wait(60000), "no end of the firmware update");
            last = end;
            return states;
        }

        [Fact]
        public void Ebs30ImageGoesOverBootpAndStationReconnects()
        {
            var ip = IPAddress.Parse(Environment.GetEnvironmentVariable("MVX_DEV_IP"));
            EslBaseStation station = EslNetworkController.AddBaseStation(EslBaseStationVariant.EBS30, ip, 4001);
            var reset = new ManualResetEventSlim();
            station.BaseStationResetEvent += (s, e) => reset.Set();
            try
            {
                station.Start();
                Assert.NotNull(station.MAC);

                var states = Update(station, Image("IBMV0019a"), out FirmwareUpdateParams p);

                Assert.True(FirmwareUpdateState.UploadFirmwareComplete == states[states.Count - 1], p.Message);
                Assert.Contains(FirmwareUpdateState.UploadProgress, states);
                Assert.Equal(100, station.FirmwareUpdateProgress);
                Assert.True(reset.Wait(20000), "station did not reconnect");
                Assert.StartsWith("IB", station.Version);
                Assert.True(station.Connected);
            }
            finally
            {
                station.Stop();
            }
        }

        [Fact]
        public void ImageOfAnotherFamilyIsRefused()
        {
            var ip = IPAddress.Parse(Environment.GetEnvironmentVariable("MVX_DEV_IP"));
            EslBaseStation station = EslNetworkController.AddBaseStation(EslBaseStationVariant.EBS30, ip, 4001);

            var states = Update(station, Image("IBUV0019a"), out FirmwareUpdateParams p);

            Assert.Equal(FirmwareUpdateState.UploadError, Assert.Single(states));
            Assert.StartsWith("File not for EBS30", p.Message);
        }
    }
}
