using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using app_pc.Protocol;
using app_pc.Serial;

namespace app_pc.Tests
{
    /// <summary>
    /// A BmsClient over a SerialPortService, joined as MainViewModel joins them, with a
    /// pseudo-terminal as the device and every event the client raises collected.
    /// </summary>
    internal sealed class DeviceLine : IDisposable
    {
        public PseudoTerminal Device { get; } = new PseudoTerminal();
        public BmsClient Client { get; }
        public BlockingCollection<BmsResponse> Responses { get; } = new BlockingCollection<BmsResponse>();
        public BlockingCollection<BmsRequestResult> Completed { get; } = new BlockingCollection<BmsRequestResult>();
        public List<byte[]> Sent { get; } = new List<byte[]>();

        static DeviceLine()
        {
            // SerialPort raises DataReceived on the thread pool, and the tests block pool threads
            // while they wait; without spare threads the event lags by up to a second on two cores.
            ThreadPool.SetMinThreads(16, 16);
        }

        public DeviceLine(ushort address)
        {
            Client = new BmsClient(new SerialPortService());
            Client.ResponseReceived += Responses.Add;
            Client.RequestCompleted += Completed.Add;
            Client.DataSent += Sent.Add;
            Client.SetAddress(address);
            Client.Open(Device.SlaveName, 9600);
        }

        /// <summary>
        /// A device frame: addr(2) func(1) cmd(2) len(2) data crc(2), crc low byte first.
        /// </summary>
        public static byte[] Frame(ushort address, byte func, ushort command, byte[] data)
        {
            int len = data.Length;
            byte[] frame = new byte[7 + data.Length + 2];
            frame[0] = (byte)(address >> 8);
            frame[1] = (byte)address;
            frame[2] = func;
            frame[3] = (byte)(command >> 8);
            frame[4] = (byte)command;
            frame[5] = (byte)(len >> 8);
            frame[6] = (byte)len;
            data.CopyTo(frame, 7);
            ushort crc = ByteUtils.Crc16(frame, 0, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            return frame;
        }

        public static T Take<T>(BlockingCollection<T> events, int timeoutMs = 3000)
        {
            if (!events.TryTake(out T item, timeoutMs))
            {
                throw new TimeoutException("no event");
            }
            return item;
        }

        public void Dispose()
        {
            Client.Dispose();
            Device.Dispose();
        }
    }
}
