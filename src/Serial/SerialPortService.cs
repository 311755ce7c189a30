/*
 * Owns at most one SerialPort at a time, opened 8N1, and forwards what it reads as byte arrays.
 * Open and Close run under a lock, and Open closes any earlier port first. Write and IsOpen read
 * the current port without the lock. Bytes are read in the port's event handler and raised through
 * DataReceived on that background thread.
 */
using System;
using System.IO.Ports;

namespace app_pc.Serial
{
    /// <summary>
    /// 对 SerialPort 的简单封装：8N1 打开，收到的字节经 DataReceived 交出
    /// </summary>
    public class SerialPortService : IDisposable
    {
        private readonly object _sync = new object();
        private SerialPort _port;

        /// <summary>
        /// 收到数据（在串口的后台线程上触发）
        /// </summary>
        public event Action<byte[]> DataReceived;

        public bool IsOpen
        {
            get
            {
                // Copied to a local so that a concurrent Close setting _port to null cannot break
                // the check.
                SerialPort port = _port;
                return port != null && port.IsOpen;
            }
        }

        public void Open(string portName, int baudRate)
        {
            lock (_sync)
            {
                // Reopening replaces the old port and detaches its handler first.
                CloseCore();
                SerialPort port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
                port.DataReceived += OnDataReceived;
                port.Open();
                // Assigned only after Open succeeds; if Open throws, _port stays null.
                _port = port;
            }
        }

        public void Close()
        {
            lock (_sync)
            {
                CloseCore();
            }
        }

        public void Write(byte[] data)
        {
            SerialPort port = _port;
            if (port == null || !port.IsOpen)
            {
                // BmsClient catches this and lets the request end by timeout.
                throw new InvalidOperationException("Serial port is not open");
            }
            port.Write(data, 0, data.Length);
        }

        public void Dispose()
        {
            Close();
        }

        private void CloseCore()
        {
            if (_port == null)
            {
                return;
            }
            // Detached first so no further reads are raised for a closing port.
            _port.DataReceived -= OnDataReceived;
            if (_port.IsOpen)
            {
                _port.Close();
            }
            _port.Dispose();
            _port = null;
        }

        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort port = sender as SerialPort;
            byte[] buffer;
            try
            {
                if (port == null || !port.IsOpen || port.BytesToRead <= 0)
                {
                    return;
                }
                // Reads what is buffered at this moment; Read may return fewer bytes, so the
                // buffer is trimmed to the count read.
                buffer = new byte[port.BytesToRead];
                int read = port.Read(buffer, 0, buffer.Length);
                if (read < buffer.Length)
                {
                    Array.Resize(ref buffer, read);
                }
            }
            catch (Exception)
            {
                // 端口在读取过程中被关闭
                return;
            }
            // Raised outside the try, so exceptions from handlers are not caught by the catch
            // above.
            DataReceived?.Invoke(buffer);
        }
    }
}
