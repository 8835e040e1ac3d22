using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Mivanix.EslControl
{
    /// <summary>
    /// TCP link to a network connected base station.
    /// </summary>
    internal class TcpClientPortComm : IClientPortComm, IDisposable
    {
        private const int Timeout = 5000;

        private readonly IPAddress ip;
        private readonly ushort port;
        private readonly EbsBaseStation station;
        private TcpClient client;
        private NetworkStream stream;

        internal TcpClientPortComm(IPAddress ip, ushort port, EbsBaseStation station)
        {
            this.ip = ip;
            this.port = port;
            this.station = station;
        }

        public string GetName()
        {
            return ip + ":" + port;
        }

        /// <summary>
        /// Connects, or throws when the station can't be reached within 5 s.
        /// </summary>
        public void Open()
        {
            Close();
            TcpClient c = new TcpClient(ip.AddressFamily);
            try
            {
                IAsyncResult connect = c.BeginConnect(ip, port, null, null);
                if (!connect.AsyncWaitHandle.WaitOne(Timeout))
                    throw new IOException("Connect to " + GetName() + " timed out");
                c.EndConnect(connect);
                c.NoDelay = true;
                stream = c.GetStream();
                // A frame that stops half way fails the read instead of blocking the comm thread.
                stream.ReadTimeout = Timeout;
                client = c;
            }
            catch
            {
                c.Close();
                throw;
            }
            EslNetworkController.LogMessage(station, "Connected to " + GetName());
        }

        public void Close()
        {
            lock (this)
            {
                stream = null;
                client?.Close();
                client = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// False when closed, or when the peer has ended the connection: a socket that is readable
        /// with nothing to read.
        /// </summary>
        public bool IsOpen()
        {
            TcpClient c = client;
            try
            {
                return c != null && c.Connected && !(c.Client.Poll(0, SelectMode.SelectRead) && c.Available == 0);
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        public int BytesToRead()
        {
            return client?.Available ?? 0;
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return stream.Read(buffer, offset, count);
        }

        public int Write(Cmd cmd)
        {
            byte[] data = cmd.ToByteArray();
            stream.Write(data, 0, data.Length);
            return data.Length;
        }

        public void Flush()
        {
            stream?.Flush();
        }
    }
}
