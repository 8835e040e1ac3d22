using System;
using System.Net;
using Renci.SshNet;

namespace Mivanix.EslControl
{
    /// <summary>
    /// One interactive shell, with a terminal, on an SSH connection. Reads never block: they
    /// return what has arrived so far.
    /// </summary>
    internal class SSHClientPortComm
    {
        private readonly IPAddress ip;
        private readonly int port;
        private readonly string user;
        private readonly string password;
        private readonly object sync = new object();
        private SshClient client;
        private ShellStream stream;

        internal SSHClientPortComm(IPAddress ip, int port, string user, string password)
        {
            this.ip = ip;
            this.port = port;
            this.user = user;
            this.password = password;
        }

        internal string GetName()
        {
            return ip + ":" + port;
        }

        /// <summary>
        /// Logs in and starts the shell; false when that fails.
        /// </summary>
        internal bool Open()
        {
            lock (sync)
            {
                Close();
                try
                {
                    client = new SshClient(ip.ToString(), port, user, password);
                    client.Connect();
                    // Wide enough that the terminal never wraps an echoed command line.
                    stream = client.CreateShellStream("vt100", 1000, 24, 0, 0, 4096);
                    return true;
                }
                catch (Exception ex)
                {
                    EslNetworkController.LogException("SSH " + GetName() + ": " + ex.Message);
                    Close();
                    return false;
                }
            }
        }

        /// <summary>
        /// False once the connection or the shell has ended.
        /// </summary>
        internal bool IsOpen()
        {
            ShellStream s = stream;
            try
            {
                // Flush throws once the shell's channel has closed; nothing is buffered to send.
                s?.Flush();
                return s != null && client.IsConnected;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal bool DataAvailable()
        {
            return stream?.DataAvailable ?? false;
        }

        /// <summary>
        /// All text received so far, or "".
        /// </summary>
        internal string Read()
        {
            return stream?.Read() ?? "";
        }

        internal int Read(byte[] buffer, int offset, int count)
        {
            return stream?.Read(buffer, offset, count) ?? 0;
        }

        /// <summary>
        /// Sends the text as typed, without a line end.
        /// </summary>
        internal void Write(string text)
        {
            stream.Write(text);
        }

        /// <summary>
        /// Sends a command line; false when the shell is not open.
        /// </summary>
        internal bool WriteCommand(string command)
        {
            try
            {
                stream.WriteLine(command);
                return true;
            }
            catch (Exception ex)
            {
                EslNetworkController.LogException("SSH " + GetName() + ": " + ex.Message);
                return false;
            }
        }

        internal void Close()
        {
            lock (sync)
            {
                try
                {
                    stream?.Dispose();
                    client?.Dispose();
                }
                catch (Exception ex)
                {
                    EslNetworkController.LogException("SSH " + GetName() + ": " + ex.Message);
                }
                stream = null;
                client = null;
            }
        }
    }
}
