/*
 * Process-wide static settings with fixed defaults: logging switches and file paths are public
 * properties, roaming is a public field, and the auto-balancing values are internal fields visible
 * only inside this assembly.
 */
using System;

namespace Mivanix.EslControl
{
    public static class Config
    {
        static public bool LogMessages { get; set; }  = false;
        static public bool LogExceptions { get; set; } = false;
        static public bool LogComm { get; set; } = false;
        static public bool LogUserActions { get; set; } = false;
        static public string LsdPath { get; set; } = null;
        static public string Ebs50M4ConfigFile { get; set; } = null;

        public static bool RoamingEnabled = false;

        internal static bool AutoBalancing = false;
        internal static int AutoBalancingInt = 24;
        internal static int LQI_threshold = 10;
        internal static DateTime AutoBalancingTime = DateTime.Today;
    }
}
