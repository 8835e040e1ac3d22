// Stand-in for an RF base station with a few labels, which can't be had here: serves the driver's
// frames on a TCP port (a networked EBS30/40) and, when asked, on a pseudo-terminal (a USB stick),
// and plays the station side of the BOOTP/TFTP firmware path.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Mivanix.EslControl;

namespace RfStation
{
    internal static class Program
    {
        private const string Usage = "usage: RfStation.exe [--port N] [--tty LINK] [--mac 16-HEX-DIGITS] [--labels MAC,MAC..]\n" +
                                     "       [--verify-error MAC,MAC..] [--drop-file PATH] [--bootp]";

        private static int Main(string[] args)
        {
            Station station = new Station { Version = "IBMV0031", Mac = new MAC_Address("00124B0000A1B2C3") };
            int port = 4001;
            string tty = null, dropFile = null;
            bool bootp = false;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--port": port = int.Parse(args[++i]); break;
                        case "--tty": tty = args[++i]; break;
                        case "--mac": station.Mac = new MAC_Address(args[++i]); break;
                        case "--labels": station.LabelMacs.AddRange(args[++i].Split(',')); break;
                        case "--verify-error": foreach (string m in args[++i].Split(',')) station.VerifyError.Add(new MAC_Address(m).Int64); break;
                        case "--drop-file": dropFile = args[++i]; break;
                        case "--bootp": bootp = true; break;
                        default: throw new ArgumentException(args[i]);
                    }
                }
            }
            catch (Exception)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            if (tty != null)
            {
                PtyStream pty = new PtyStream(tty);
                new Thread(new Session(station, pty, false).Run) { IsBackground = true }.Start();
                Console.WriteLine("serial line on " + tty);
            }
            if (bootp)
                new Thread(new BootpStation(() => station.Mac.Int64, station.Reboot).Run) { IsBackground = true }.Start();
            // The file asks for a lost link: every TCP client is dropped.
            Timer drop = dropFile == null ? null : new Timer(s =>
            {
                if (File.Exists(dropFile))
                {
                    File.Delete(dropFile);
                    station.Reboot();
                }
            }, null, 200, 200);

            TcpListener listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            Console.WriteLine("{0} {1} ({2}) on TCP {3}, labels {4}", station.Name, station.Version, station.Mac.ToLongString(), port, string.Join(" ", station.LabelMacs));
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                client.NoDelay = true;
                Console.WriteLine("client " + client.Client.RemoteEndPoint);
                new Thread(new Session(station, client.GetStream(), true).Run) { IsBackground = true }.Start();
            }
        }
    }
}
