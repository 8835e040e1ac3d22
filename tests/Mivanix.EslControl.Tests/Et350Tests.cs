using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary>
    /// ET350 station against the stand-in device of stubs/ET350 (test network, 20-sshd.sh).
    /// </summary>
    public class Et350Tests
    {
        /// <summary>
        /// MVX_RUN names the run's folder; it must be set, as the static fields below are built
        /// from it when the class is first used.
        /// </summary>
        static readonly string Run = Environment.GetEnvironmentVariable("MVX_RUN");
        /// <summary>
        /// Each line is split at its first '=' only, so a value may itself hold '=', and
        /// surrounding double quotes are trimmed; every line must hold an '=' and every key must be
        /// unique, or building the dictionary throws.
        /// </summary>
        static readonly Dictionary<string, string> Device = File.ReadAllLines(Path.Combine(Run, "et350.env"))
            .Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(a => a[0], a => a[1].Trim('"'));
        /// <summary>
        /// The device's home folder as seen from this machine; tests write frames into it and read
        /// back what the station copied there.
        /// </summary>
        static readonly string Home = Device["ET350_HOME"];
        /// <summary>
        /// A label address of its own for each test, as the device's home outlives a run.
        /// </summary>
        readonly string LabelMac = "00124B0000" + new Random().Next(0x100000, 0xFFFFFF).ToString("X6");

        /// <summary>
        /// A null fingerprint means the device's real one from et350.env; a test passes another to
        /// see the connection refused.
        /// </summary>
        static EslBaseStation Start(string fingerprint = null)
        {
            // The fingerprint goes into the shared settings rather than to the station, so it is
            // assigned on every call to undo a previous test's value.
            Properties.Settings.Default.ET350HostKeyFingerprint = fingerprint ?? Device["ET350_FINGERPRINT"];
            // TBS350 variant, SSH port 22 of the address in MVX_DEV_IP, and the device's login and
            // password from et350.env.
            EslBaseStation bs = EslNetworkController.AddBaseStation(EslBaseStationVariant.TBS350,
                IPAddress.Parse(Environment.GetEnvironmentVariable("MVX_DEV_IP")), 22, null, null, Device["ET350_LOGIN"], Device["ET350_PASSWORD"]);
            bs.Start();
            return bs;
        }

        /// <summary>
        /// SpinWait.SpinUntil takes milliseconds and returns false when the time runs out, so a
        /// failed wait shows up as a false assertion rather than an exception.
        /// </summary>
        static bool Until(Func<bool> condition, int seconds = 15) => SpinWait.SpinUntil(condition, seconds * 1000);

        /// <summary>
        /// Waits for the station's own ping, 5 s after a start, to connect it, and for the ping's
        /// wait for its answer to end, so that a test's request doesn't overlap it.
        /// </summary>
        static bool Pinged(EslBaseStation bs, int seconds = 15)
        {
            bool connected = Until(() => bs.Connected, seconds);
            Thread.Sleep(500);
            return connected;
        }

        /// <summary>
        /// Has the device send one label frame, e.g. "ASSOCIATE".
        /// </summary>
        void DeviceSends(string frame, string data = "") =>
            File.AppendAllText(Path.Combine(Home, "ET350", "send"), frame + " " + LabelMac + " " + data + "\n");

        /// <summary>
        /// Sends one ASSOCIATE frame for this test's label address, waits up to 15 s for an event
        /// that reports Associated, and returns the label of the first associate event queued.
        /// </summary>
        EslLabel Associate(EslBaseStation bs)
        {
            var associated = new ConcurrentQueue<EslEventArgs>();
            // Subscribed before the frame is sent, so an event raised quickly is not lost; the
            // handler stays on the station for the rest of the test.
            bs.EslAssociateEvent += (s, e) => associated.Enqueue(e);
            DeviceSends("ASSOCIATE");
            Assert.True(Until(() => associated.Any(a => a.Associated)));
            return associated.First().esl;
        }

        /// <summary>
        /// Builds a new folder under the run's folder holding an slshow.txt that names show.png and
        /// a four-byte show.png, hands it to the label as image imageId, starts the update and
        /// returns the first image update event.
        /// </summary>
        static EslEventArgs UploadImage(EslBaseStation bs, EslLabel label, byte imageId)
        {
            string folder = Directory.CreateDirectory(Path.Combine(Run, Path.GetRandomFileName())).FullName;
            File.WriteAllText(Path.Combine(folder, "slshow.txt"), "show.png 5\n");
            File.WriteAllBytes(Path.Combine(folder, "show.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47 });
            var updates = new ConcurrentQueue<EslEventArgs>();
            bs.EslImageUpdateEvent += (s, e) => updates.Enqueue(e);
            label.AddImage(new EslImage { ImageId = imageId, ImagePath = folder });
            // StartImageUpdate(false) must accept the update; its outcome then arrives only
            // through the event.
            Assert.True(label.StartImageUpdate(false));
            Assert.True(Until(() => updates.Count > 0));
            return updates.First();
        }

        [Fact]
        public void Start_PassesShellSteps_PingConnects_AndVersionNameMacComeFromDevice()
        {
            EslBaseStation bs = Start();
            try
            {
                Assert.True(Pinged(bs), "the first ping, 5 s after start, connects");
                // The version must equal the device's version file with surrounding whitespace
                // trimmed; MACs are compared by their 64-bit value, so the string form does not
                // matter.
                Assert.Equal(File.ReadAllText(Path.Combine(Home, "ET350_linux", "version")).Trim(), bs.Version);
                Assert.Equal(Device["ET350_NAME"], bs.Name);
                Assert.Equal(new MAC_Address(Device["ET350_MAC"]).Int64, bs.MAC.Int64);
            }
            finally { bs.Stop(); }
        }

        [Fact]
        public void SendReset_DropsConnection_AndStationReconnects()
        {
            EslBaseStation bs = Start();
            try
            {
                Assert.True(Pinged(bs));
                int resets = 0;
                bs.BaseStationResetEvent += (s, e) => resets++;
                bs.SendReset();
                // Connected must already be false when SendReset returns; exactly one reset event
                // and a new connection must then follow within 20 s.
                Assert.False(bs.Connected);
                Assert.True(Until(() => resets == 1 && bs.Connected, 20));
            }
            finally { bs.Stop(); }
        }

        [Fact]
        public void FirmwareUpload_CopiesIbcFile_DeviceRebootsHarmlessly_AndStationReconnects()
        {
            // The file name carries a random version, e.g. IBCV4711.bin, and the version the
            // station reports after the reboot must equal that name without its extension.
            string version = "IBCV" + new Random().Next(1000, 9999);
            string file = Path.Combine(Run, version + ".bin");
            File.WriteAllText(file, "firmware " + version);
            EslBaseStation bs = Start();
            try
            {
                Assert.True(Pinged(bs));
                var states = new ConcurrentQueue<FirmwareUpdateState>();
                bs.BeginFirmwareUpdate(file, (p, state, progress) => states.Enqueue(state));
                // UploadFirmwareComplete only ends the upload; the copy and reboot checked below
                // come after it.
                Assert.True(Until(() => states.Contains(FirmwareUpdateState.UploadFirmwareComplete)));
                // The station reconnects, copies the file in rw mode and reboots the device, which
                // boots the copy; then it reconnects again.
                Assert.True(Until(() => !File.Exists(Path.Combine(Home, "ET350", version + ".bin")), 30));
                // The device's lib_cpp/ET350 must now hold exactly the uploaded file's text.
                Assert.Equal(File.ReadAllText(file), File.ReadAllText(Path.Combine(Home, "ET350_linux", "lib_cpp", "ET350")));
                Assert.True(Pinged(bs, 20));
                Assert.Equal(version, bs.Version);
            }
            finally { bs.Stop(); }
        }

        [Fact]
        public void FirmwareUpload_OfInvalidFile_IsReportedAsError()
        {
            string file = Path.Combine(Run, "notes.txt");
            File.WriteAllText(file, "not firmware");
            EslBaseStation bs = Start();
            try
            {
                FirmwareUpdateParams failed = null;
                // Any later state other than UploadError sets failed back to null, so only a last
                // report of UploadError keeps it.
                bs.BeginFirmwareUpdate(file, (p, state, progress) => failed = state == FirmwareUpdateState.UploadError ? p : null);
                // Checked straight after BeginFirmwareUpdate with no wait, so the invalid file
                // must be reported before the call returns.
                Assert.Contains("Incompatible firmware file", failed?.Message);

                // A file that is missing is reported by the firmware update event, without a label.
                EslEventArgs missing = null;
                bs.EslFirmwareUpdateEvent += (s, e) => missing = e;
                // A null callback is accepted; missing is read straight away, so this failure too
                // must be raised before the call returns.
                bs.BeginFirmwareUpdate(Path.Combine(Run, "missing.bin"), null);
                Assert.True(missing.FirmwareUpdateFailed);
                Assert.Null(missing.esl);
            }
            finally { bs.Stop(); }
        }

        [Fact]
        public void DeviceFrames_RaiseAssociatePollInputAndReactivateEvents()
        {
            EslBaseStation bs = Start();
            try
            {
                var polls = new ConcurrentQueue<EslEventArgs>();
                var inputs = new ConcurrentQueue<EslEventArgs>();
                var reactivated = new ConcurrentQueue<EslEventArgs>();
                bs.EslPollEvent += (s, e) => polls.Enqueue(e);
                bs.EslInputEvent += (s, e) => inputs.Enqueue(e);
                bs.EslReactivateEvent += (s, e) => reactivated.Enqueue(e);
                EslLabel label = Associate(bs);
                Assert.Equal(LabelMac, label.MAC.ToLongString());
                // Set before the POLL frame is sent so that the label's poll is passed on as an
                // event.
                label.ForwardPolls = true;
                DeviceSends("POLL");
                // The data "0102" is sent as hex digits and comes back in the input event as the
                // bytes 1 and 2.
                DeviceSends("INPUT_EVENT", "0102");
                DeviceSends("REACTIVATE_EVENT");
                // Only the last frame's event is waited for; the poll and input checks after it
                // rely on the three frames being handled in the order sent.
                Assert.True(Until(() => reactivated.Count == 1));
                Assert.Same(label, polls.Single().esl);
                Assert.Equal(new byte[] { 1, 2 }, inputs.Single().data);
                Assert.True(reactivated.Single().Reactivated);
            }
            finally { bs.Stop(); }
        }

        [Fact]
        public void StationRequest_FromEventHandler_IsAnswered_WhileLabelFramesArrive()
        {
            EslBaseStation bs = Start();
            try
            {
                Assert.True(Pinged(bs));
                // The handler asks the station while the label's next frame comes in.
                string asked = null;
                bs.EslAssociateEvent += (s, e) =>
                {
                    // Only the first Associated event runs the body, so the POLL it sends cannot
                    // start the request a second time.
                    if (!e.Associated || asked != null)
                        return;
                    // The handler sends a POLL and then blocks for 1 s, so the frame arrives while
                    // the handler is still running and before it asks the station for its Version.
                    DeviceSends("POLL");
                    Thread.Sleep(1000);
                    asked = bs.Version;
                };
                DeviceSends("ASSOCIATE");
                Assert.True(Until(() => asked != null));
                Assert.Equal(File.ReadAllText(Path.Combine(Home, "ET350_linux", "version")).Trim(), asked);
            }
            finally { bs.Stop(); }
        }

        [Fact]
        public void FrameBrokenOff_DoesNotHoldUpStop()
        {
            EslBaseStation bs = Start();
            Assert.True(Pinged(bs));
            // A raw line goes into the send file instead of a label frame, and the 1 s sleep gives
            // the device time to emit it before Stop.
            File.AppendAllText(Path.Combine(Home, "ET350", "send"), "RAW >4501\n");
            Thread.Sleep(1000);
            // Stop runs on a task so that a Stop that never returns fails the test after 10 s
            // instead of hanging the run; there is no finally here, as Stop is the call under
            // test.
            Assert.True(Task.Run(() => bs.Stop()).Wait(10000), "Stop waits for the frame's end");
        }

        [Fact]
        public void Dispose_OfDisconnectedStation_EndsReconnects()
        {
            // Nothing listens on port 1 of the device: each start fails, and a reconnect follows.
            EslBaseStation bs = EslNetworkController.AddBaseStation(EslBaseStationVariant.TBS350,
                IPAddress.Parse(Environment.GetEnvironmentVariable("MVX_DEV_IP")), 1, null, null, "nobody", "none");
            int resets = 0;
            bs.BaseStationResetEvent += (s, e) => resets++;
            bs.Start();
            // At least one reset event shows that a start has failed and a reconnect has been set
            // up before Dispose.
            Assert.True(Until(() => resets > 0, 10));
            bs.Dispose();
            // The count is taken right after Dispose; no reset may be added in the 12 s that
            // follow.
            int after = resets;
            // A reconnect comes within 10 s, as the ping's reset event re-arms it once.
            Thread.Sleep(12000);
            Assert.Equal(after, resets);
        }

        [Fact]
        public void UploadFiles_WithNoFileOrMissingFile_LeavesLaterUploadsGoing()
        {
            EslBaseStation bs = Start();
            try
            {
                // The cast requires Start's station to be an ET350_BaseStation; the SFTP client
                // logs in on its own with the same login.
                var sftp = new ET350_SFTPClient((ET350_BaseStation)bs, Device["ET350_LOGIN"], Device["ET350_PASSWORD"]);
                string file = Path.Combine(Run, Path.GetRandomFileName());
                File.WriteAllText(file, "upload");
                string done = null;
                // The event gives the local path of the file that finished, which the wait
                // compares with file.
                sftp.UploadCompleteEvent += (path, esl) => done = path;

                // A missing local file throws an IOException or a subclass from UploadFiles
                // itself, and an empty list uploads nothing; the third call must still go through
                // after both.
                Assert.ThrowsAny<IOException>(() => sftp.UploadFiles(new[] { file + ".missing" }, "ET350/Images/" + LabelMac + "/", null));
                sftp.UploadFiles(new string[0], "ET350/Images/" + LabelMac + "/", null);
                sftp.UploadFiles(new[] { file }, "ET350/Images/" + LabelMac + "/", null);

                Assert.True(Until(() => done == file));
                // The remote folder is relative to the login's home, so the file lands under
                // ET350/Images/<label MAC> in the device's home, with its local name.
                Assert.Equal("upload", File.ReadAllText(Path.Combine(Home, "ET350", "Images", LabelMac, Path.GetFileName(file))));
                sftp.Disconnect();
            }
            finally { bs.Stop(); }
        }

        [Fact]
        public void ImageUpload_ToImagesMacFolder_EndsInImageUpdateEvent()
        {
            EslBaseStation bs = Start();
            try
            {
                EslLabel label = Associate(bs);
                EslEventArgs done = UploadImage(bs, label, 3);
                // The event's data is the image id, 3, as one byte; the slshow.txt written by
                // UploadImage must reach the label's folder unchanged.
                Assert.True(done.ImageUpdateCompleted);
                Assert.Equal(new byte[] { 3 }, done.data);
                Assert.Equal("show.png 5\n", File.ReadAllText(Path.Combine(Home, "ET350", "Images", LabelMac, "slshow.txt")));
                // The label must no longer be busy once the completed event has been raised.
                Assert.False(label.IsBusy);
            }
            finally { bs.Stop(); }
        }

        [Fact]
        public void Stop_ClosesShellAndSftp()
        {
            EslBaseStation bs = Start();
            // The image upload is there so that Stop has an SFTP session to close as well as the
            // shell.
            UploadImage(bs, Associate(bs), 4);
            bs.Stop();
            Assert.False(bs.Connected);
            // Every login of the device's user on this run's sshd has been closed again.
            Func<string, string[]> ports = what => Regex.Matches(File.ReadAllText(Path.Combine(Run, "sshd.log")),
                what + " " + Device["ET350_LOGIN"] + " (?:from )?[0-9.]+ port ([0-9]+)").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            // Each port in an 'Accepted password for' line of the device's login must also appear
            // in a 'Disconnected from user' line; the optional 'from ' in the pattern fits both
            // line forms, and sshd is given 5 s to log the disconnects.
            Assert.True(Until(() => ports("Accepted password for").Except(ports("Disconnected from user")).Count() == 0, 5));
        }

        [Fact]
        public void WrongHostKeyFingerprint_IsRefused()
        {
            // Any fingerprint other than the device's own; the next test's Start puts the real one
            // back into the settings.
            EslBaseStation bs = Start("ssh-rsa 2048 f1:ad:7c:bc:f3:c6:0d:f9:d9:3a:d7:62:e3:ed:96:cf");
            try
            {
                EslEventArgs result = UploadImage(bs, Associate(bs), 5);
                // With the fingerprint refused, the upload ends in a failed image update event and
                // no folder is created for the label on the device.
                Assert.True(result.ImageUpdateFailed);
                Assert.False(Directory.Exists(Path.Combine(Home, "ET350", "Images", LabelMac)));
            }
            finally { bs.Stop(); }
        }
    }
}
