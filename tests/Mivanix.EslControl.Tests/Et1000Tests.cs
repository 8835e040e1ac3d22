/*
 * Runs a TBS1000 base station on this host against an ET1000 display that is reached over SSH and
 * SFTP. The display's login, serial, home folder and advertiser process id are read from
 * et1000.env under MVX_RUN. Start adds the station, hooks its associate event and waits until the
 * display is associated. Each test then works on the label from that event and stops the station
 * in a finally block. Effects on the display are checked in its home folder: the copied files, the
 * imageid file, and player.log, which records stop and start commands. Signal pauses or resumes
 * the advertiser process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary>
    /// ET1000 station against the stand-in display of stubs/ET1000 (test network, 30-et1000.sh):
    /// found by mDNS, driven over SSH and SFTP as the display's player user.
    /// </summary>
    public class Et1000Tests
    {
        /// <summary>
        /// Each line is split at its first '=', so a value may itself contain '='. A line without
        /// '=', or a repeated key, makes type initialisation throw.
        /// </summary>
        static readonly Dictionary<string, string> Display = File.ReadAllLines(Path.Combine(Environment.GetEnvironmentVariable("MVX_RUN"), "et1000.env"))
            .Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(a => a[0], a => a[1]);
        static readonly string Home = Display["ET1000_HOME"];
        /// <summary>
        /// Reads the whole log on each access. A missing log counts as empty, so an offset taken
        /// before the log exists is 0.
        /// </summary>
        static string PlayerLog => File.Exists(Path.Combine(Home, "player.log")) ? File.ReadAllText(Path.Combine(Home, "player.log")) : "";

        /// <summary>
        /// SpinUntil polls the condition until it holds or time runs out, and returns which of the
        /// two happened, so callers assert on the result.
        /// </summary>
        static bool Until(Func<bool> condition, int seconds = 15) => SpinWait.SpinUntil(condition, seconds * 1000);

        /// <summary>
        /// Starts a station on this host and waits until it has found the display; next, when
        /// given, handles the associate events after the test's own handler.
        /// </summary>
        static EslBaseStation Start(out ConcurrentQueue<EslEventArgs> associated, EventHandler<EslEventArgs> next = null)
        {
            // The login comes from the shared Settings and is set before the station is added and
            // started.
            Properties.Settings.Default.ET1000LoginName = Display["ET1000_LOGIN"];
            Properties.Settings.Default.ET1000Password = Display["ET1000_PASSWORD"];
            // Port 22 is the standard SSH port.
            EslBaseStation bs = EslNetworkController.AddBaseStation(EslBaseStationVariant.TBS1000,
                IPAddress.Parse(Environment.GetEnvironmentVariable("MVX_HOST_IP")), 22);
            // A lambda cannot capture an out parameter, so the handler below uses the local copy
            // events.
            var events = associated = new ConcurrentQueue<EslEventArgs>();
            bs.EslAssociateEvent += (s, e) => events.Enqueue(e);
            // The test's own handler is added first, so the event is already queued when next
            // runs. Adding a null next leaves the event unchanged.
            bs.EslAssociateEvent += next;
            bs.Start();
            // Fails the test if no Associated event arrives within 15 s.
            Assert.True(Until(() => events.Any(e => e.Associated)), "the display is found");
            return bs;
        }

        /// <summary>
        /// Runs kill with -STOP or -CONT against the advertiser process and waits for kill to exit.
        /// </summary>
        static void Signal(string signal) => Process.Start("kill", "-" + signal + " " + Display["ET1000_ADVERTISER_PID"]).WaitForExit();

        [Fact]
        public void Start_FindsDisplayByMdns_AndRaisesAssociateEvent()
        {
            EslBaseStation bs = Start(out var associated);
            try
            {
                // By now exactly one associate event is expected, for the one display.
                EslLabel label = associated.Single().esl;
                string serial = Display["ET1000_SERIAL"];
                // The label address is "A" followed by the last seven characters of the serial;
                // for example, a serial ending in "1234567" gives "A1234567".
                Assert.Equal(new MAC_Address("A" + serial.Substring(serial.Length - 7)).Int64, label.MAC.Int64);
                Assert.Equal(Display["ET1000_VARIANT"], label.Variant.ToString());
                Assert.Equal(Display["ET1000_VERSION"], label.Version);
                Assert.Equal(EslStatus.ASSOCIATED, label.Status);
                Assert.True(bs.Connected);
                Assert.Equal(1, bs.Count);
            }
            finally { bs.Stop(); }
        }

        [Fact]
        public void Rediscovery_CountsAsPoll_RaisedWithForwardPolls()
        {
            // A handler that fails leaves the events that follow to be handled.
            EslBaseStation bs = Start(out var associated, (s, e) => { if (e.Associated) throw new InvalidOperationException("handler fails"); });
            try
            {
                var polls = new ConcurrentQueue<EslEventArgs>();
                bs.EslPollEvent += (s, e) => polls.Enqueue(e);
                EslLabel label = associated.Single().esl;
                // ForwardPolls is set only after association, so a poll can come only from a later
                // discovery.
                label.ForwardPolls = true;
                // The 30 s limit allows for one 20 s discovery interval plus the time of the
                // browse itself.
                Assert.True(Until(() => polls.Count > 0, 30), "the next discovery, 20 s on, is a poll");
                Assert.Same(label, polls.First().esl);
                Assert.True(polls.First().PollReceived);
                // A forwarded poll leaves the label in POLLING.
                Assert.Equal(EslStatus.POLLING, label.Status);
            }
            finally { bs.Stop(); }
        }

        [Fact]
        public void DisplayThatStopsAdvertising_TimesOut_AndIsDisassociated()
        {
            EslBaseStation bs = Start(out var associated);
            try
            {
                EslLabel label = associated.Single().esl;
                // The shortest timeout the station allows: 1 minute without a poll.
                label.PollTimeout = 1;
                // Pausing the advertiser stops its announcements, so later discoveries no longer
                // find the display.
                Signal("STOP");
                // 100 s leaves room for the one-minute poll timeout plus the discovery intervals
                // around it.
                Assert.True(Until(() => associated.Any(e => e.PollTimeout), 100), "the silent display times out");
                EslEventArgs timeout = associated.First(e => e.PollTimeout);
                Assert.Same(label, timeout.esl);
                Assert.True(timeout.Disassociated);
                // The timeout event itself carries Disassociated, and a second Disassociated event
                // is expected as the label is removed and Count drops to 0.
                Assert.True(Until(() => bs.Count == 0 && associated.Count(e => e.Disassociated) == 2), "and is removed");
                Assert.Equal(EslStatus.DISASSOCIATED, label.Status);
            }
            finally
            {
                // Resuming in finally keeps the advertiser running for the tests that follow, even
                // when an assertion has failed.
                Signal("CONT");
                bs.Stop();
            }
        }

        [Fact]
        public void ImageUpload_SendsStopFilesStartAndImageId_AndEndsInImageUpdateEvent()
        {
            // The random folder name makes the playlist name unique, so a matching log line cannot
            // come from an earlier run.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            string playlist = "show-" + Path.GetFileName(folder);
            // nxplay.ini names the playlist that the player is expected to start, as checked in
            // the log below.
            File.WriteAllText(Path.Combine(folder, "nxplay.ini"), playlist + "\n");
            File.WriteAllBytes(Path.Combine(folder, "show.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 });
            EslBaseStation bs = Start(out var associated);
            try
            {
                var updates = new ConcurrentQueue<EslEventArgs>();
                bs.EslImageUpdateEvent += (s, e) => updates.Enqueue(e);
                EslLabel label = associated.Single().esl;
                // imageid is deleted first, so when it appears again it shows that this upload
                // wrote it.
                File.Delete(Path.Combine(Home, "imageid"));
                // Only the log lines written after this offset are compared.
                int logged = PlayerLog.Length;
                label.AddImage(new EslImage { ImageId = 9, ImagePath = folder });
                // StartImageUpdate returns while the upload is still running, and the label stays
                // busy until the update event arrives.
                Assert.True(label.StartImageUpdate(false));
                Assert.True(label.IsBusy);
                Assert.True(Until(() => updates.Count > 0), "the upload ends");
                Assert.True(updates.Single().ImageUpdateCompleted);
                // The event's data carries the image id, 9, as a single byte.
                Assert.Equal(new byte[] { 9 }, updates.Single().data);
                Assert.False(label.IsBusy);
                Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "show.png")), File.ReadAllBytes(Path.Combine(Home, "show.png")));
                // After the files the player starts on the new playlist, then the image id is written.
                Assert.True(Until(() => File.Exists(Path.Combine(Home, "imageid"))
                                        && File.ReadAllText(Path.Combine(Home, "imageid")) == "9\n"), "the imageid line runs");
                Assert.Equal("stop\nstart " + playlist + "\n", PlayerLog.Substring(logged));
            }
            finally { bs.Stop(); }
        }

        [Fact]
        public void ImageFolderWithoutPlaylistAndMissingFirmwareFile_FailWithContentError()
        {
            EslBaseStation bs = Start(out var associated);
            try
            {
                var updates = new ConcurrentQueue<EslEventArgs>();
                var errors = new ConcurrentQueue<EslEventArgs>();
                bs.EslImageUpdateEvent += (s, e) => updates.Enqueue(e);
                bs.EslFirmwareUpdateEvent += (s, e) => errors.Enqueue(e);
                EslLabel label = associated.Single().esl;
                // The random path under the temp folder does not exist, so the image folder has no
                // nxplay.ini.
                label.AddImage(new EslImage { ImageId = 3, ImagePath = Path.GetTempPath() + Path.GetRandomFileName() });
                label.StartImageUpdate(false);
                // No wait is needed, because the failure is reported before StartImageUpdate
                // returns.
                Assert.True(updates.Single().ImageUpdateFailed);
                Assert.Equal(EslCmdError.IMAGE_CONTENT_ERROR, updates.Single().error);
                Assert.False(label.IsBusy);

                // A firmware file that does not exist fails at once; the failure is reported on
                // the firmware event with the same content error.
                bs.BeginFirmwareUpdate(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), null);
                Assert.True(errors.Single().FirmwareUpdateFailed);
                Assert.Equal(EslCmdError.IMAGE_CONTENT_ERROR, errors.Single().error);
            }
            finally { bs.Stop(); }
        }

        [Fact]
        public void LabelReset_RunsItsCommandList()
        {
            EslBaseStation bs = Start(out var associated);
            try
            {
                // A playlist is written first so the test can see the reset delete it.
                File.WriteAllText(Path.Combine(Home, "nxplay.ini"), "before-reset\n");
                int logged = PlayerLog.Length;
                associated.Single().esl.RequestReset(EslResetType.RESET);
                // Player stopped, playlist removed, player started on the default content.
                Assert.True(Until(() => PlayerLog.Substring(logged) == "stop\nstart \n"), "the reset runs");
                Assert.False(File.Exists(Path.Combine(Home, "nxplay.ini")));
            }
            finally { bs.Stop(); }
        }

        [Fact]
        public void FirmwareUpload_SendsFileToDisplay_AndReportsProgress()
        {
            // The file keeps its name on the display, where it is compared in Home below.
            string file = Path.Combine(Path.GetTempPath(), "broadcaster-" + Path.GetRandomFileName());
            File.WriteAllBytes(file, new byte[] { 0x42, 0x52, 0x4F, 0x41, 0x44 });
            EslBaseStation bs = Start(out _);
            try
            {
                var progress = new ConcurrentQueue<Tuple<FirmwareUpdateState, uint>>();
                // The callback receives the state and the percent. For this five-byte file, a
                // single UploadFirmwareComplete at 100 is the only report expected.
                bs.BeginFirmwareUpdate(file, (p, state, percent) => progress.Enqueue(Tuple.Create(state, percent)));
                Assert.True(Until(() => progress.Count > 0), "the upload reports");
                Assert.Equal(Tuple.Create(FirmwareUpdateState.UploadFirmwareComplete, 100u), progress.Single());
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(Home, Path.GetFileName(file))));
            }
            finally { bs.Stop(); }
        }

        [Fact]
        public void Stop_EndsEachLabelsSftpWorker()
        {
            EslBaseStation bs = Start(out var associated);
            // The label's SFTP worker thread is captured before Stop, so the test can check
            // afterwards that Stop ended it.
            Thread worker = ((ET1000_Label)associated.Single().esl).SftpClient.SftpSessionThread;
            Assert.True(worker.IsAlive);
            bs.Stop();
            // IsAlive is false straight after Stop returns, so Stop waits for the worker to end.
            Assert.False(worker.IsAlive);
            Assert.False(bs.Connected);
            Assert.Equal(0, bs.Count);
            // Nor does the next discovery run, 20 s on, find a label (and start a worker) again.
            Assert.False(Until(() => bs.Count > 0, 25));
        }
    }
}
