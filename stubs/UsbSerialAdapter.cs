// Stand-in for the USB serial adapter that joins the PC to the RTU: a pseudo-terminal pair. The
// slave is linked where the library opens its port (/dev/ttyUSB<n>, which SerialPort.GetPortNames
// lists, or a COM name in the working directory); the unit's stand-in talks on the master.
// Opening the slave with Mono's SerialPort needs the modem-line shim (modemshim.c) preloaded.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace PelnoNor.Stubs
{
    public class UsbSerialAdapter : IDisposable
    {
        [StructLayout(LayoutKind.Sequential)]
        struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        const int O_RDWR = 2;
        const int O_NOCTTY = 0x100;
        const short POLLIN = 1;

        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern int symlink(string target, string link);
        [DllImport("libc", SetLastError = true)] static extern IntPtr readlink(string path, byte[] buffer, UIntPtr size);
        [DllImport("libc", SetLastError = true)] static extern int poll([In, Out] PollFd[] fds, uint count, int timeoutMs);
        [DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buffer, UIntPtr count);
        [DllImport("libc", SetLastError = true)] static extern IntPtr write(int fd, byte[] buffer, UIntPtr count);

        private int _master = -1;
        private int _slave = -1;

        /// <summary>Where the slave is linked; the library opens it under this name.</summary>
        public string LinkPath { get; private set; }

        /// <summary>Links a new adapter at the first free /dev/ttyUSB number from 40 on.</summary>
        public static UsbSerialAdapter AtFreeTtyUsb()
        {
            for (int n = 40; ; n++)
            {
                string path = "/dev/ttyUSB" + n;
                if (!File.Exists(path) && !IsLink(path))
                    return new UsbSerialAdapter(path);
            }
        }

        public UsbSerialAdapter(string linkPath)
        {
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
                throw new IOException("no pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            string slaveName = Marshal.PtrToStringAnsi(ptsname(_master));

            // Held open so the pair stays up, in raw mode, between the library's opens.
            _slave = open(slaveName, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(_slave, termios);
            cfmakeraw(termios);
            tcsetattr(_slave, 0, termios);

            LinkPath = Path.GetFullPath(linkPath);
            if (IsLink(LinkPath))
                File.Delete(LinkPath);
            if (symlink(slaveName, LinkPath) != 0)
                throw new IOException("cannot link " + LinkPath + ": errno " + Marshal.GetLastWin32Error());
        }

        private static bool IsLink(string path)
        {
            return readlink(path, new byte[256], (UIntPtr)256).ToInt64() >= 0;
        }

        /// <summary>Reads what the PC sent, waiting at most timeoutMs; 0 bytes when nothing came.</summary>
        public int Read(byte[] buffer, int timeoutMs)
        {
            PollFd[] fds = { new PollFd { fd = _master, events = POLLIN } };
            if (_master < 0 || poll(fds, 1, timeoutMs) <= 0 || (fds[0].revents & POLLIN) == 0)
                return 0;
            return Math.Max(0, (int)read(_master, buffer, (UIntPtr)buffer.Length));
        }

        public void Write(byte[] data)
        {
            if (_master >= 0)
                write(_master, data, (UIntPtr)data.Length);
        }

        /// <summary>Pulls the adapter out: its port name is gone from the system.</summary>
        public void Unplug()
        {
            if (IsLink(LinkPath))
                File.Delete(LinkPath);
        }

        public void Dispose()
        {
            Unplug();
            if (_slave >= 0) close(_slave);
            if (_master >= 0) close(_master);
            _slave = _master = -1;
        }
    }
}
