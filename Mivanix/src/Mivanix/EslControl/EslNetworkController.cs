using System.Collections.Generic;
using System.Net;
using System.Reflection;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Library-wide logging, version info and the list of base stations created through it.
    /// </summary>
    public static class EslNetworkController
    {
        /// <summary>
        /// Handler for log and fatal-error messages.
        /// </summary>
        public delegate void EslLogMessageDelegate(EslLogEventArgs args);

        /// <summary>
        /// Description of this host when it acts as an EBS50/70; Locator answers discovery probes
        /// with it.
        /// </summary>
        public static EBS50Info EBS50Information { get; set; }

        /// <summary>
        /// Version of this library.
        /// </summary>
        public static string AssemblyVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        /// <summary>
        /// Base stations created by AddBaseStation, in creation order.
        /// </summary>
        public static List<EslBaseStation> BaseStations { get; } = new List<EslBaseStation>();

        /// <summary>
        /// Creates the base station class that serves the variant and adds it to BaseStations.
        /// The caller starts it.
        /// </summary>
        /// <param name="variant">TBS350, TBS1000, or an RF station variant</param>
        /// <param name="ip">Address of the station; for TBS1000 the address of this host</param>
        /// <param name="port">TCP port (22 for TBS350)</param>
        /// <param name="mac">MAC address of the station, or null</param>
        /// <param name="ttyName">Serial device of an RF station; null connects over TCP</param>
        /// <param name="loginName">SSH login name (TBS350)</param>
        /// <param name="password">SSH password (TBS350)</param>
        /// <returns>The new base station</returns>
        public static EslBaseStation AddBaseStation(EslBaseStationVariant variant, IPAddress ip, ushort port = 0, MAC_Address mac = null,
                                                    string ttyName = null, string loginName = null, string password = null)
        {
            EslBaseStation station;
            if (variant == EslBaseStationVariant.TBS350)
                station = new ET350_BaseStation(ip, port, loginName, password, mac, variant);
            else if (variant == EslBaseStationVariant.TBS1000)
                station = new ET1000BaseStation(ip, port, mac);
            else if (!string.IsNullOrEmpty(ttyName))
                station = new EbsBaseStation(ttyName, ip, mac, port, variant);
            else
                station = new EbsBaseStation(ip, mac, port, variant);

            lock (BaseStations)
            {
                BaseStations.Add(station);
            }
            return station;
        }

        #region Logging
        public static void LogMessage(string message)
        {
            Log(Config.LogMessages, null, null, message);
        }

        public static void LogMessage(EslBaseStation ebs, string message)
        {
            Log(Config.LogMessages, ebs, null, message);
        }

        public static void LogMessage(EslLabel esl, string message)
        {
            Log(Config.LogMessages, esl?.BaseStation, esl, message);
        }

        public static void LogMessage(EslBaseStation ebs, EslLabel esl, string message)
        {
            Log(Config.LogMessages, ebs, esl, message);
        }

        public static void LogException(string message)
        {
            Log(Config.LogExceptions, null, null, message);
        }

        public static void LogException(EslBaseStation ebs, string message)
        {
            Log(Config.LogExceptions, ebs, null, message);
        }

        public static void LogException(EslLabel esl, string message)
        {
            Log(Config.LogExceptions, esl?.BaseStation, esl, message);
        }

        /// <summary>
        /// Writes the message through the library's Trace when the condition holds.
        /// </summary>
        public static void WriteLnIf(bool condition, string message)
        {
            Trace.WriteLineIf(condition, message);
        }

        /// <summary>
        /// When on, writes the message prefixed with the station and label it concerns, e.g.
        /// "10.0.0.5 A0000123456: Purge()".
        /// </summary>
        private static void Log(bool on, EslBaseStation ebs, EslLabel esl, string message)
        {
            if (!on)
                return;
            string prefix = (ebs != null ? ebs.ToString() + " " : "") + (esl != null ? esl.MAC + " " : "");
            Trace.WriteLine(prefix.Length > 0 ? prefix.TrimEnd() + ": " + message : message);
        }
        #endregion
    }
}
