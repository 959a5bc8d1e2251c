// Part of the instrument stand-in (see Instrument.cs): the pseudo-terminal that plays its serial
// port, linked under the port name (e.g. COM3) in the working folder, where Mono's SerialPort
// opens it.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Instrument
{
    public class PseudoTerminal : IDisposable
    {
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const short POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc")] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern int poll(ref PollFd fds, uint count, int timeout);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int actions, byte[] termios);
        [DllImport("libc")] private static extern int symlink(string target, string link);
        [DllImport("libc")] private static extern int unlink(string path);

        private int master;
        private int slave;
        private string link;

        public PseudoTerminal(string portName)
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("No pseudo-terminal to be had");
            string slaveName = Marshal.PtrToStringAnsi(ptsname(master));
            // Our own slave end stays open, so the program can close and reopen the port.
            slave = open(slaveName, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);
            link = Path.GetFullPath(portName);
            unlink(link);
            if (symlink(slaveName, link) != 0)
                throw new IOException("Cannot link " + slaveName + " as " + link);
        }

        /// <summary>
        /// Returns null unless count bytes came, none of them more than timeout ms after the last.
        /// </summary>
        public byte[] Read(int count, int timeout)
        {
            byte[] buffer = new byte[count];
            int got = 0;
            while (got < count)
            {
                PollFd pollFd = new PollFd { fd = master, events = POLLIN };
                if (poll(ref pollFd, 1, timeout) <= 0)
                    return null;
                byte[] chunk = new byte[count - got];
                int read = (int)PseudoTerminal.read(master, chunk, (IntPtr)chunk.Length);
                if (read <= 0)
                    return null;
                Buffer.BlockCopy(chunk, 0, buffer, got, read);
                got += read;
            }
            return buffer;
        }

        /// <summary>
        /// The next byte, or -1 when none comes within timeout ms.
        /// </summary>
        public int ReadByte(int timeout)
        {
            byte[] one = Read(1, timeout);
            return one == null ? -1 : one[0];
        }

        public void Write(params byte[] data)
        {
            int done = 0;
            while (done < data.Length)
            {
                byte[] rest = new byte[data.Length - done];
                Buffer.BlockCopy(data, done, rest, 0, rest.Length);
                int written = (int)write(master, rest, (IntPtr)rest.Length);
                if (written <= 0)
                    throw new IOException("Pseudo-terminal write failed");
                done += written;
            }
        }

        public void Dispose()
        {
            unlink(link);
            close(slave);
            close(master);
        }
    }
}
