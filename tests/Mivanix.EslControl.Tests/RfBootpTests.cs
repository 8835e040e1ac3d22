using System;
using System.IO;
using System.Text;
using Xunit;
using static Mivanix.EslControl.Tests.RfStationFixture;

namespace Mivanix.EslControl.Tests
{
    /// <summary>
    /// EBS30 firmware image over bootp_server (MPACKET, BOOTP, TFTP) against the RF stand-in's
    /// bootloader side; run in the test network.
    /// </summary>
    [Collection("RfStation")]
    public class RfBootpTests
    {
        private readonly RfStationFixture rf;

        public RfBootpTests(RfStationFixture rf)
        {
            this.rf = rf;
        }

        /// <summary>
        /// An EBS30/40 image: random bytes with the version at 288, where an EBS30 file carries it.
        /// </summary>
        private static string Image(string version)
        {
            byte[] image = new byte[5000];
            new Random(1).NextBytes(image);
            Encoding.ASCII.GetBytes(version).CopyTo(image, 288);
            string file = Path.Combine(Path.GetTempPath(), "rfbootp_" + version + ".bin");
            File.WriteAllBytes(file, image);
            return file;
        }

        [Fact]
        public void Ebs30ImageGoesOverBootpAndStationReconnects()
        {
            EslBaseStation station = rf.Station;
            Assert.NotNull(station.MAC);

            // The station reboots after the transfer; the driver reconnects and raises the reset event.
            Await(station, "BaseStationResetEvent", e => true, () =>
            {
                var states = Update(station, Image("IBMV0032a"), out FirmwareUpdateParams p);
                Assert.True(FirmwareUpdateState.UploadFirmwareComplete == states[states.Count - 1], p.Message);
                Assert.Contains(FirmwareUpdateState.UploadProgress, states);
                Assert.Equal(100, station.FirmwareUpdateProgress);
            }, 20000);
            Assert.StartsWith("IBMV", station.Version);
            Assert.True(station.Connected);
        }

        [Fact]
        public void ImageOfAnotherFamilyIsRefused()
        {
            var states = Update(rf.Station, Image("IBUV0060a"), out FirmwareUpdateParams p);

            Assert.Equal(FirmwareUpdateState.UploadError, Assert.Single(states));
            Assert.StartsWith("File not for EBS30", p.Message);
        }
    }
}
