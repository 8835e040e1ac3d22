// Stand-in for the discovery side of the devices (base stations and ET1000 displays), which can't be
// had here: starts one mDNS advertiser or one EBSfinder probe responder, as the command line says.
using System;

namespace Discovery
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length >= 5 && args[0] == "mdns")
                Advertiser.Run(args);
            else if (args.Length == 10 && args[0] == "finder")
                FinderResponder.Run(args);
            else
            {
                Console.Error.WriteLine("usage: Discovery.exe mdns TYPE INSTANCE PORT ADDRESS [KEY=VALUE ...]");
                Console.Error.WriteLine("       Discovery.exe finder NAME VARIANT-LETTER MAC ADDRESS PORT PANID LANID CHANNEL VERSION[_LINK]");
                return 2;
            }
            return 0;
        }
    }
}
