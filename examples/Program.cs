// The library's example: creates a base station through EslNetworkController.AddBaseStation,
// starts it, prints the station and label events and sends an image to every label that joins.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Mivanix.EslControl;

namespace EslExample
{
    /// <summary>
    /// Command-line entry point: parses the arguments, attaches console handlers for every station
    /// event, then runs the station for a fixed time.
    /// </summary>
    internal static class Program
    {
        private const string Usage = "usage: EslExample.exe VARIANT ADDRESS PORT [--tty TTY] [--login NAME] [--password PASSWORD]\n" +
                                     "       [--fingerprint HOSTKEY] [--image FILE] [--seconds N]     (VARIANT: EBS30, EBS40, EBS50, TBS350 or TBS1000)";

        /// <summary>
        /// Returns 2 when the arguments can't be parsed and 0 after a normal run, whether or not
        /// the station ever connected.
        /// </summary>
        private static int Main(string[] args)
        {
            EslBaseStationVariant variant;
            IPAddress ip;
            ushort port;
            string tty = null, login = null, password = null, fingerprint = null, image = null;
            int seconds = 30;
            // The three positional arguments are required; too few makes args[n] throw, and the
            // catch turns that into the usage text.
            try
            {
                // Enum.Parse with ignoreCase true accepts "ebs50" as well as "EBS50".
                variant = (EslBaseStationVariant)Enum.Parse(typeof(EslBaseStationVariant), args[0], true);
                ip = IPAddress.Parse(args[1]);
                port = ushort.Parse(args[2]);
                // Each option takes its value from the next argument through ++i, so an option
                // given last without a value throws and ends in the usage text. A repeated option
                // keeps its last value.
                for (int i = 3; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--tty": tty = args[++i]; break;
                        case "--login": login = args[++i]; break;
                        case "--password": password = args[++i]; break;
                        case "--fingerprint": fingerprint = args[++i]; break;
                        case "--image": image = args[++i]; break;
                        case "--seconds": seconds = int.Parse(args[++i]); break;
                        // An unknown option throws so that the catch below prints the usage text.
                        default: throw new ArgumentException(args[i]);
                    }
                }
            }
            catch (Exception)
            {
                // Reached on any failure above, including FormatException or OverflowException
                // from the parses.
                Console.Error.WriteLine(Usage);
                return 2;
            }

            // The ET1000 displays take their login from the library settings.
            if (variant == EslBaseStationVariant.TBS1000)
            {
                Mivanix.EslControl.Properties.Settings.Default.ET1000LoginName = login;
                Mivanix.EslControl.Properties.Settings.Default.ET1000Password = password;
            }

            // The ET350's SFTP side checks the station's host key against this setting.
            if (fingerprint != null)
                Mivanix.EslControl.Properties.Settings.Default.ET350HostKeyFingerprint = fingerprint;

            EslBaseStation station = EslNetworkController.AddBaseStation(variant, ip, port, null, tty, login, password);
            // Holds the MACs of labels already sent the image. HashSet.Add returns false for a MAC
            // it already holds, so a label that associates again does not get a second update in
            // the same run.
            HashSet<string> sent = new HashSet<string>();
            station.BaseStationConnectionEvent += (s, e) => Print("station {0}", station.Connected ? "connected" : "disconnected");
            station.BaseStationResetEvent += (s, e) => Print("station reconnected after a reset");
            station.BaseStationTimeoutEvent += (s, e) => Print("station did not answer");
            station.EslAssociateEvent += (s, e) =>
            {
                Print("label {0} {1}", e.esl.MAC, e.Associated ? "associated, " + e.esl.Variant + " " + e.esl.Version : "disassociated");
                if (e.Associated && image != null && sent.Add(e.esl.MAC.ToLongString()))
                {
                    // Every label gets the same file under ImageId 1. StartImageUpdate's boolean
                    // result is only printed.
                    e.esl.AddImage(new EslImage { ImagePath = image, ImageId = 1 });
                    Print("label {0}: image update {1}", e.esl.MAC, e.esl.StartImageUpdate(true) ? "started" : "not started");
                }
            };
            station.EslPollEvent += (s, e) => Print("label {0} polled", e.esl.MAC);
            // e.esl may be null here; the ?. then passes null, which string.Format prints as an
            // empty string.
            station.EslImageUpdateRequestEvent += (s, e) => Print("label {0}: station ready for the image", e.esl?.MAC);
            station.EslImageUpdateEvent += (s, e) => Print("label {0}: image update {1}", e.esl.MAC,
                e.ImageUpdateCompleted ? "completed, image " + e.esl.ImageId : e.ImageUpdateFailed ? "failed, " + e.error : "being verified");
            station.EslCommandEvent += (s, e) => Print("label {0}: command {1}", e.esl.MAC, e.CommandTimeout ? "timed out" : "completed");
            station.EslErrorEvent += (s, e) => Print("label {0}: error {1}", e.esl.MAC, e.error);
            station.EslFirmwareUpdateEvent += (s, e) => Print("label {0}: firmware {1}", e.esl.MAC, e.FirmwareUpdateCompleted ? "updated" : e.FirmwareUpdateFailed ? "failed" : "queued");
            station.EslReactivateEvent += (s, e) => Print("label {0} reactivated", e.esl.MAC);
            station.EslInputEvent += (s, e) => Print("label {0}: input", e.esl.MAC);
            // BitConverter.ToString prints hyphen-separated hex pairs, e.g. bytes 0x1A, 0x2B give
            // "1A-2B".
            station.EslRfTestEvent += (s, e) => Print("label {0}: RF test result {1}", e.esl.MAC, BitConverter.ToString(e.data));

            Print("starting {0} {1}:{2}{3}", variant, ip, port, tty != null ? " on " + tty : "");
            station.Start();
            // Polls for up to 100 × 100 ms = 10 s and stops early once Connected is true. If the
            // station never connects, the program still runs the full time below.
            for (int i = 0; i < 100 && !station.Connected; i++)
                Thread.Sleep(100);
            if (station.Connected)
                Print("station {0}, version {1}", station.Name, station.Version);
            // The event handlers print while this thread sleeps. The default of 30 gives 30000 ms,
            // so a run lasts up to about 40 s.
            Thread.Sleep(seconds * 1000);
            station.Stop();
            return 0;
        }

        private static void Print(string format, params object[] args)
        {
            // Prefixes each line with the local time as hours:minutes:seconds.milliseconds.
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + string.Format(format, args));
        }
    }
}
