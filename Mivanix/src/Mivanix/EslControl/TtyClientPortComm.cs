using System;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace Mivanix.EslControl
{
    /// <summary>
    /// Serial link to a base station on a tty (USB stick), 115200 8N1. A pseudo-terminal, which
    /// Mono's SerialPort can't open because it has no modem lines, is used as a plain file.
    /// </summary>
    internal class TtyClientPortComm : IClientPortComm
    {
        private const uint FIONREAD = 0x541B;

        [DllImport("libc", SetLastError = true)]
        private static extern int ioctl(IntPtr fd, uint request, out int count);

        private readonly SerialPort port;
        private FileStream pty;

        internal TtyClientPortComm(string ttyName)
        {
            port = new SerialPort(ttyName, 115200, Parity.None, 8, StopBits.One);
            // A frame that stops half way fails the read instead of blocking the comm thread.
            port.ReadTimeout = 5000;
            port.WriteTimeout = 5000;
        }

        private Stream Stream => pty ?? port.BaseStream;

        public string GetName()
        {
            return port.PortName;
        }

        public void Open()
        {
            if (IsOpen())
                return;
            try
            {
                port.Open();
            }
            catch (IOException)
            {
                // Setting DTR fails on a pseudo-terminal; it is read unbuffered, so FIONREAD
                // counts every byte not yet read.
                pty = new FileStream(port.PortName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            }
        }

        public void Close()
        {
            if (port.IsOpen)
                port.Close();
            pty?.Dispose();
            pty = null;
        }

        public bool IsOpen()
        {
            return port.IsOpen || pty != null;
        }

        public int BytesToRead()
        {
            FileStream f = pty;
            if (f == null)
                return port.BytesToRead;
            if (ioctl(f.SafeFileHandle.DangerousGetHandle(), FIONREAD, out int count) != 0)
                throw new IOException(GetName() + ": FIONREAD failed (" + Marshal.GetLastWin32Error() + ")");
            return count;
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return Stream.Read(buffer, offset, count);
        }

        public int Write(Cmd cmd)
        {
            byte[] data = cmd.ToByteArray();
            Stream.Write(data, 0, data.Length);
            return data.Length;
        }

        public void Flush()
        {
            Stream.Flush();
        }
    }
}
