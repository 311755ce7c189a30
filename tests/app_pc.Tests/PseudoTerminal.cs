/*
 * Opens a POSIX pseudo-terminal whose slave path the serial code opens as a port, while the test
 * holds the master side. A background thread copies everything read from the master into a shared
 * list and pulses waiters; Read and ReadAll remove bytes from the front of that list under the
 * same lock, so each byte is consumed once and in arrival order. Write goes straight to the
 * master, where the program receives it as incoming serial data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace app_pc.Tests
{
    /// <summary>
    /// The serial peer for the tests: a pseudo-terminal opened through libc. SerialPortService
    /// opens the slave name; the test reads and writes the master side.
    /// </summary>
    internal sealed class PseudoTerminal : IDisposable
    {
        private const int O_RDWR = 2;
        /// <summary>
        /// O_NOCTTY keeps the new terminal from becoming the process's controlling terminal.
        /// </summary>
        private const int O_NOCTTY = 0x100;

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr ptsname(int fd);

        private readonly FileStream _master;
        private readonly List<byte> _received = new List<byte>();
        private volatile bool _disposed;

        public string SlaveName { get; }

        public PseudoTerminal()
        {
            // grantpt and unlockpt must succeed before the slave side can be opened; any failure
            // throws with the last OS error.
            int fd = posix_openpt(O_RDWR | O_NOCTTY);
            if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
            {
                throw new IOException("posix_openpt failed: " + Marshal.GetLastWin32Error());
            }
            // ptsname returns a pointer into a libc-owned buffer, so it is copied to a managed
            // string at once.
            SlaveName = Marshal.PtrToStringAnsi(ptsname(fd));
            // The handle owns the descriptor and closes it with the stream; a buffer size of 1
            // turns off FileStream buffering.
            _master = new FileStream(new SafeFileHandle((IntPtr)fd, true), FileAccess.ReadWrite, 1);
            new Thread(ReadLoop) { IsBackground = true }.Start();
        }

        public void Write(byte[] data)
        {
            _master.Write(data, 0, data.Length);
            _master.Flush();
        }

        /// <summary>
        /// Takes exactly count bytes that the program wrote, or fails after the timeout.
        /// </summary>
        public byte[] Read(int count, int timeoutMs = 3000)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_received)
            {
                // Loops because one pulse may bring fewer bytes than asked; the remaining time is
                // recomputed each pass so the total wait stays within the deadline.
                while (_received.Count < count)
                {
                    int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0)
                    {
                        throw new TimeoutException($"wanted {count} bytes, got {_received.Count}");
                    }
                    Monitor.Wait(_received, left);
                }
                byte[] bytes = _received.GetRange(0, count).ToArray();
                // Bytes past count stay in the list for the next call.
                _received.RemoveRange(0, count);
                return bytes;
            }
        }

        /// <summary>
        /// Waits, then takes whatever the program wrote meanwhile.
        /// </summary>
        public byte[] ReadAll(int waitMs)
        {
            // Sleeps without holding the lock, so the reader thread keeps adding bytes during the
            // wait.
            Thread.Sleep(waitMs);
            lock (_received)
            {
                byte[] bytes = _received.ToArray();
                _received.Clear();
                return bytes;
            }
        }

        private void ReadLoop()
        {
            byte[] buffer = new byte[256];
            while (!_disposed)
            {
                int read;
                try
                {
                    // Blocks until the program writes; exceptions and zero-byte reads both back
                    // off 10 ms and retry rather than ending the loop.
                    read = _master.Read(buffer, 0, buffer.Length);
                }
                catch (Exception)
                {
                    // No slave open yet, or the pty is closing.
                    Thread.Sleep(10);
                    continue;
                }
                if (read <= 0)
                {
                    Thread.Sleep(10);
                    continue;
                }
                lock (_received)
                {
                    for (int i = 0; i < read; i++)
                    {
                        _received.Add(buffer[i]);
                    }
                    Monitor.PulseAll(_received);
                }
            }
        }

        public void Dispose()
        {
            // Set before closing, so the reader thread, woken by its failing read, sees the flag
            // and exits.
            _disposed = true;
            _master.Dispose();
        }
    }
}
