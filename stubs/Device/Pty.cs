// Stand-in for the coding-block hardware's serial line: a pseudo-terminal in raw mode (libc calls).
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    // HdlcUtil.cs (linked from the game) names this namespace in a using directive; the device needs nothing from it.
}

namespace Allavex.CodingBlock.Device
{
    /// <summary>The master side of a pseudo-terminal; the game opens <see cref="SlavePath"/> as its serial port.</summary>
    public sealed class Pty : IDisposable
    {
        const int O_RDWR = 2, O_NOCTTY = 0x100, TCSANOW = 0, POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte[] buf, nint count);
        [DllImport("libc", SetLastError = true)] static extern nint write(int fd, byte[] buf, nint count);
        [DllImport("libc", SetLastError = true)] static extern int poll(ref PollFd fds, nuint nfds, int timeout);
        [DllImport("libc")] static extern int close(int fd);

        int master = -1, slave = -1;

        public string SlavePath { get; }

        public Pty()
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new InvalidOperationException($"pseudo-terminal: errno {Marshal.GetLastPInvokeError()}");
            SlavePath = Marshal.PtrToStringAnsi(ptsname(master));

            // Raw mode, so that every byte passes unchanged; the slave is held open so the master never reads a hang-up.
            var tio = new byte[256];
            if (tcgetattr(master, tio) != 0) throw new InvalidOperationException("tcgetattr failed");
            cfmakeraw(tio);
            tcsetattr(master, TCSANOW, tio);
            slave = open(SlavePath, O_RDWR | O_NOCTTY);
        }

        public void Write(byte[] data)
        {
            int done = 0;
            while (done < data.Length)
            {
                var rest = data[done..];
                nint n = write(master, rest, rest.Length);
                if (n <= 0) throw new InvalidOperationException($"pty write: errno {Marshal.GetLastPInvokeError()}");
                done += (int)n;
            }
        }

        /// <summary>Waits up to timeoutMs for bytes and returns those that came (none on timeout).</summary>
        public byte[] Read(int timeoutMs)
        {
            var p = new PollFd { fd = master, events = POLLIN };
            if (poll(ref p, 1, Math.Max(0, timeoutMs)) <= 0 || (p.revents & POLLIN) == 0) return Array.Empty<byte>();
            var buf = new byte[4096];
            nint n = read(master, buf, buf.Length);
            return n > 0 ? buf[..(int)n] : Array.Empty<byte>();
        }

        public void Dispose()
        {
            if (slave >= 0) close(slave);
            if (master >= 0) close(master);
            slave = master = -1;
        }
    }
}
