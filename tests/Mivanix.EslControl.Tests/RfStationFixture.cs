/*
 * Sets up one shared RF base station for the tests of the "RfStation" collection, along with
 * blocking helpers for those tests. The constructor reads key=value settings from rfstation.env in
 * the folder named by MVX_RUN and connects the station. It keeps a MAC-keyed table of associated
 * labels current from the association event, and Label polls that table. Until, Await and Update
 * turn station events and callbacks into checks with timeouts, and HexFile writes a firmware file
 * for Update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Mivanix.EslControl.Tests
{
    /// <summary>
    /// Every class marked [Collection("RfStation")] shares one instance of the fixture, and their
    /// tests do not run in parallel.
    /// </summary>
    [CollectionDefinition("RfStation")]
    public class RfStationCollection : ICollectionFixture<RfStationFixture>
    {
    }

    /// <summary>
    /// One RF station connected to the stand-in of stubs/testnet.d/40-rfstation.sh for the Rf tests,
    /// with the labels that joined it by MAC.
    /// </summary>
    public class RfStationFixture : IDisposable
    {
        internal readonly Dictionary<string, string> Env;
        internal readonly EslBaseStation Station;
        internal int Connections;
        /// <summary>
        /// Written by the event handler and read by Label, both under a lock on the dictionary
        /// itself.
        /// </summary>
        private readonly Dictionary<ulong, EslLabel> labels = new Dictionary<ulong, EslLabel>();

        public RfStationFixture()
        {
            string run = Environment.GetEnvironmentVariable("MVX_RUN") ?? throw new InvalidOperationException("run the Rf tests in stubs/testnet.sh");
            // Lines split at the first '=' only, so values may contain '='; a line without '=' or
            // a repeated key throws.
            Env = File.ReadAllLines(Path.Combine(run, "rfstation.env")).Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(f => f[0], f => f[1]);
            Station = EslNetworkController.AddBaseStation(EslBaseStationVariant.EBS30, IPAddress.Parse(Environment.GetEnvironmentVariable("MVX_DEV_IP")), ushort.Parse(Env["RFSTATION_PORT"]));
            Station.BaseStationConnectionEvent += (s, e) => Interlocked.Increment(ref Connections);
            Station.EslAssociateEvent += (s, e) =>
            {
                lock (labels)
                {
                    // A disassociation removes the entry only if it holds that same label object,
                    // so an older label's event cannot drop a newer association.
                    if (e.Associated)
                        labels[e.esl.MAC.Int64] = e.esl;
                    else if (labels.TryGetValue(e.esl.MAC.Int64, out EslLabel l) && l == e.esl)
                        labels.Remove(e.esl.MAC.Int64);
                }
            };
            Start(Station);
        }

        internal string[] LabelMacs { get => Env["RFSTATION_LABELS"].Split(','); }

        internal static void Start(EslBaseStation station)
        {
            station.Start();
            Until(() => station.Connected, 8000, "station not connected");
            // The version gates of the driver work on the version last read.
            Assert.NotNull(station.Version);
        }

        /// <summary>
        /// The label of that MAC once it has joined the station.
        /// </summary>
        internal EslLabel Label(string mac)
        {
            EslLabel label = null;
            Until(() => { lock (labels) return labels.TryGetValue(new MAC_Address(mac).Int64, out label); }, 8000, "label " + mac + " not associated");
            return label;
        }

        internal static void Until(Func<bool> condition, int timeout, string message)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            // The condition is checked before the deadline, so one that holds when time runs out
            // still passes; otherwise it is polled every 20 ms.
            while (!condition())
            {
                Assert.True(DateTime.Now < end, message);
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Runs action and returns the first args of the named station event that match.
        /// </summary>
        internal static EslEventArgs Await(EslBaseStation station, string name, Func<EslEventArgs, bool> match, Action action, int timeout = 5000)
        {
            EventInfo ev = station.GetType().GetEvent(name);
            EslEventArgs found = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            EventHandler<EslEventArgs> h = (s, e) =>
            {
                // Only the first matching args are kept; later events leave found as it is.
                if (!done.IsSet && match(e))
                {
                    found = e;
                    done.Set();
                }
            };
            // Subscribing before action runs catches events raised during action itself.
            ev.AddEventHandler(station, h);
            try
            {
                action();
                Assert.True(done.Wait(timeout), name + " not raised");
                return found;
            }
            finally
            {
                ev.RemoveEventHandler(station, h);
            }
        }

        /// <summary>
        /// An Intel HEX file with the firmware version at 0x890, where IntellHexReader looks first.
        /// </summary>
        internal static string HexFile(string version)
        {
            byte[] image = new byte[0x100];
            new Random(2).NextBytes(image);
            // Version characters go in one byte each at offset 0x90; a version over 0x70
            // characters does not fit and CopyTo throws.
            version.Select(c => (byte)c).ToArray().CopyTo(image, 0x90);
            List<string> lines = new List<string>();
            for (int a = 0; a < image.Length; a += 16)
            {
                // Record type 0 with 16 data bytes at address 0x800 + a; for a = 0x90 that is
                // 0x890, where the version starts.
                byte[] rec = new byte[] { 16, (byte)((0x800 + a) >> 8), (byte)(0x800 + a), 0 }.Concat(image.Skip(a).Take(16)).ToArray();
                // The checksum is the low byte of minus the byte sum, so all record bytes plus it
                // sum to zero modulo 256.
                lines.Add(":" + BitConverter.ToString(rec).Replace("-", "") + ((byte)-rec.Sum(b => b)).ToString("X2"));
            }
            lines.Add(":00000001FF");
            string file = Path.Combine(Path.GetTempPath(), "rf_" + version + ".hex");
            File.WriteAllLines(file, lines);
            return file;
        }

        /// <summary>
        /// Runs a station firmware update to its end and returns the states it reported.
        /// </summary>
        internal static List<FirmwareUpdateState> Update(EslBaseStation station, string file, out FirmwareUpdateParams last)
        {
            List<FirmwareUpdateState> states = new List<FirmwareUpdateState>();
            ManualResetEventSlim done = new ManualResetEventSlim();
            FirmwareUpdateParams end = null;
            station.BeginFirmwareUpdate(file, (p, state, progress) =>
            {
                lock (states)
                    states.Add(state);
                // Any state but UploadProgress ends the update; end is stored before done is set,
                // so it is visible once Wait returns.
                if (state != FirmwareUpdateState.UploadProgress)
                {
                    end = p;
                    done.Set();
                }
            });
            Assert.True(done.Wait(15000), "no end of the firmware update");
            last = end;
            return states;
        }

        public void Dispose()
        {
            Station.Stop();
        }
    }
}
