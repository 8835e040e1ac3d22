// Stand-in for the serial port of a USB radio stick: a pseudo-terminal pair. The driver opens the
// slave side through a symbolic link; the stand-in reads and writes the master side.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace RfStation
{
    internal class PtyStream : Stream
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100, TCSANOW = 0, TCIFLUSH = 0, FIONREAD = 0x541B;
        private readonly int master;
        private readonly int slave;

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int symlink(string target, string link);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc")] private static extern int tcflush(int fd, int queue);
        [DllImport("libc")] private static extern int ioctl(int fd, ulong request, ref int arg);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buf, UIntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buf, UIntPtr count);

        /// <summary>
        /// Makes the pair in raw mode and points link at the slave. The slave stays open here too,
        /// so the master never sees a hang-up while the driver has the port closed.
        /// </summary>
        internal PtyStream(string link)
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("no pseudo-terminal: " + Marshal.GetLastWin32Error());
            string name = Marshal.PtrToStringAnsi(ptsname(master));
            slave = open(name, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[128];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, TCSANOW, termios);
            File.Delete(link);
            if (symlink(name, link) != 0)
                throw new IOException("can't link " + link + " to " + name);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            byte[] b = new byte[count];
            int n = (int)read(master, b, (UIntPtr)count);
            if (n < 0)
                throw new IOException("pty read: " + Marshal.GetLastWin32Error());
            Array.Copy(b, 0, buffer, offset, n);
            return n;
        }

        /// <summary>
        /// Frames nobody has read for a while are dropped, as on a serial line nobody listens to.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            int queued = 0;
            if (ioctl(slave, FIONREAD, ref queued) == 0 && queued > 2048)
                tcflush(slave, TCIFLUSH);
            byte[] b = new byte[count];
            Array.Copy(buffer, offset, b, 0, count);
            if ((int)write(master, b, (UIntPtr)count) != count)
                throw new IOException("pty write: " + Marshal.GetLastWin32Error());
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
