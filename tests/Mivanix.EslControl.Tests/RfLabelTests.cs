using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Xunit;
using static Mivanix.EslControl.Tests.RfStationFixture;

namespace Mivanix.EslControl.Tests
{
    /// <summary>
    /// Labels of the RF stand-in station: images, label commands and firmware; run in the test network.
    /// </summary>
    [Collection("RfStation")]
    public class RfLabelTests
    {
        private readonly RfStationFixture rf;
        private readonly EslBaseStation station;

        public RfLabelTests(RfStationFixture rf)
        {
            this.rf = rf;
            station = rf.Station;
        }

        /// <summary>
        /// A 296 by 128 white bitmap with a black 100 by 50 rectangle at 10,10, tagged with the
        /// given image id.
        /// </summary>
        private static EslImage Image(byte id)
        {
            Bitmap bmp = new Bitmap(296, 128);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.FillRectangle(Brushes.Black, 10, 10, 100, 50);
            }
            return new EslImage { ImgBitmap = bmp, ImageId = id };
        }

        /// <summary>
        /// Waits for a command event of this label whose first data byte is the command id, e.g.
        /// INFO for both RequestSettings and ApplySettings.
        /// </summary>
        private EslEventArgs Command(EslLabel label, EslCmdId id, System.Action action)
        {
            return Await(station, nameof(station.EslCommandEvent), e => e.esl == label && e.data[0] == (byte)id, action);
        }

        [Fact]
        public void ImageUpdateCompletes()
        {
            EslLabel label = rf.Label(rf.LabelMacs[0]);
            label.AddImage(Image(5));
            // Adding an image only marks the label pending; nothing is sent until
            // StartImageUpdate.
            Assert.True(label.IsPending);
            EslEventArgs done = Await(station, nameof(station.EslImageUpdateEvent), e => e.esl == label && e.ImageUpdateCompleted,
                                      () => Assert.True(label.StartImageUpdate(true)));
            // The completed event's data is the image id as one byte, and the label's ImageId
            // takes the same value.
            Assert.Equal(new byte[] { 5 }, done.data);
            Assert.Equal((ushort)5, label.ImageId);
            Assert.False(label.IsBusy || label.IsPending);
            Assert.NotNull(label.CurrentImage());
        }

        [Fact]
        public void MissingFramesAreSentAgain()
        {
            EslLabel label = rf.Label(rf.Env["RFSTATION_LOSSY_LABEL"]);
            label.AddImage(Image(6));
            List<EslEventArgs> errors = new List<EslEventArgs>();
            ((EbsBaseStation)station).EslImageVerifyErrorEvent += (s, e) => errors.Add(e);
            // Waits up to 8 s for the update to end either way, so a failure shows as a wrong
            // status below rather than a timeout; the lossy label must cause exactly one verify
            // error.
            Await(station, nameof(station.EslImageUpdateEvent), e => e.esl == label && (e.ImageUpdateCompleted || e.ImageUpdateFailed),
                  () => label.StartImageUpdate(true), 8000);
            Assert.Equal(EslStatus.IMAGE_UPDATE_COMPLETED, label.Status);
            Assert.Single(errors);
        }

        [Fact]
        public void LabelPollsAndCommandsAreAnswered()
        {
            EslLabel label = rf.Label(rf.LabelMacs[0]);
            label.ForwardPolls = true;
            // The empty action waits for a poll the label sends on its own; ForwardPolls is set
            // first so that the poll is raised as an event.
            Await(station, nameof(station.EslPollEvent), e => e.esl == label && e.PollReceived, () => { });
            Command(label, EslCmdId.RESET, () => label.RequestReset(EslResetType.DEFAULT_IMAGE));
            Command(label, EslCmdId.INFO, label.RequestSettings);
            // The settings read after the reset must report a default image and the EE290 variant.
            Assert.True(label.HasDefaultImage);
            Assert.Equal(EslVariant.EE290, label.Variant);

            // The new ratio is set on the label and sent with ApplySettings; it must still read 12
            // after the INFO answer.
            label.PollInfoRatio = 12;
            Command(label, EslCmdId.INFO, label.ApplySettings);
            Assert.Equal((ushort)12, label.PollInfoRatio);
            Command(label, EslCmdId.LED_CONTROL_CMD, () => label.LedCommand(1, EslLedOptionType.FLASH | EslLedOptionType.GREEN, 100, 50, 3));
            Command(label, EslCmdId.SOUND_CONTROL_CMD, () => label.Sound(200, SoundVolume.MEDIUM, new List<ushort> { 440, 880 }));
            EslEventArgs rf_test = Await(station, nameof(station.EslRfTestEvent), e => e.esl == label, () => label.RequestRfTest(5, 15, RfTestMode.LQI));
            Assert.Equal((byte)RfTestMode.LQI, rf_test.data[0]);
        }

        [Fact]
        public void AddressChangeMovesTheLabel()
        {
            EslLabel label = rf.Label(rf.LabelMacs[1]);
            MAC_Address old = label.MAC, moved = new MAC_Address("00124B000A0000F1");
            // The label is moved to the new address and then back, so LabelMacs[1] ends where it
            // started for other tests.
            foreach (MAC_Address to in new[] { moved, old })
            {
                EslLabel from = rf.Label(to == moved ? old.ToLongString() : moved.ToLongString());
                // The label at the old address must report that it is disassociated with
                // ADDRESS_CHANGED status; it is then fetched from the fixture at its new address.
                EslEventArgs gone = Await(station, nameof(station.EslAssociateEvent), e => e.esl == from && e.Disassociated, () => from.RequestAddressChange(to));
                Assert.Equal(EslStatus.ADDRESS_CHANGED, gone.esl.Status);
                rf.Label(to.ToLongString());
            }
        }

        [Fact]
        public void LabelFirmwareIsUpdatedFromTheStation()
        {
            // The hex file is loaded into the station first, and its version must then appear as
            // LoadedFirmwareVersion.
            Assert.Equal(FirmwareUpdateState.UploadFirmwareComplete, Update(station, HexFile("IBVA0051"), out FirmwareUpdateParams p).Last());
            Assert.Equal("IBVA0051", station.LoadedFirmwareVersion);

            // A purge drops a firmware update that has not started.
            EslLabel purged = rf.Label(rf.LabelMacs[2]);
            // After FirmwareUpdate returns 0 on this label, Purge must leave the label no longer
            // firmware-dirty.
            Assert.Equal(0, purged.FirmwareUpdate());
            purged.Purge();
            Assert.False(purged.IsFirmwareDirty);

            EslLabel label = rf.Label(rf.LabelMacs[0]);
            // The label's update is given 8 s, and afterwards the label must report the loaded
            // version.
            Await(station, nameof(station.EslFirmwareUpdateEvent), e => e.esl == label && e.FirmwareUpdateCompleted, () => label.FirmwareUpdate(), 8000);
            Assert.Equal("IBVA0051", label.Version);
        }
    }
}
