/*
 * Builds request frames for the battery device, sends them one at a time over a SerialPortService,
 * and matches incoming frames to the request in flight. Callers enqueue requests under _sync, and
 * Enqueue starts one at once if the line is idle. WriteCurrent writes the frame and arms a
 * one-shot timer tagged with an attempt number. A matching reply in OnDataReceived or a final
 * timeout in OnTimeout ends the request. Complete then runs outside the lock, invokes the callback
 * and RequestCompleted, and starts the next queued request.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using app_pc.Serial;

namespace app_pc.Protocol
{
    /// <summary>
    /// BMS 串口协议客户端。帧格式（多字节字段大端）：
    /// addr(2) func(1) cmd(2) len(2) data(len) crc(2)，crc 为 CRC-16/MODBUS，低字节在前。
    /// 请求排队，线路上同一时刻只有一个请求；它完成后才写下一帧。
    /// 事件不切回界面线程：应答与完成在串口或定时器线程上触发，视图模型自行切换。
    /// </summary>
    public class BmsClient : IDisposable
    {
        private const byte FuncRead = 0x03;
        private const byte FuncWrite = 0x10;
        /// <summary>
        /// A reply whose function byte has this bit set is an error reply, and ParseFrame masks the
        /// bit off to tell a read reply from a write reply.
        /// </summary>
        private const byte FuncErrorFlag = 0x80;
        /// <summary>
        /// Address 2 + function 1 + command 2 + length 2 = 7 bytes, so a full frame is 7 + data
        /// length + 2 CRC bytes.
        /// </summary>
        private const int HeaderLength = 7;
        private const int DefaultTimeoutMs = 500;

        private readonly SerialPortService _serial;
        private readonly object _sync = new object();
        private readonly Queue<BmsRequest> _queue = new Queue<BmsRequest>();
        /// <summary>
        /// Collects bytes across DataReceived calls until a whole frame is present, and is cleared
        /// before each write so that leftovers are not parsed as the new reply.
        /// </summary>
        private readonly List<byte> _receiveBuffer = new List<byte>();
        /// <summary>
        /// The request awaiting a reply; null means the line is idle, so the next Enqueue sends at
        /// once.
        /// </summary>
        private BmsRequest _current;
        /// <summary>
        /// Resends left for _current, reset from Request.Retries each time a request is dequeued.
        /// </summary>
        private int _retriesLeft;
        /// <summary>
        /// Incremented on every write and on ClearQueue; each timer carries the value it started
        /// with, so a timeout from an earlier write is discarded.
        /// </summary>
        private int _attempt;
        private Timer _timeoutTimer;
        /// <summary>
        /// Used by SendRead and SendWrite; QueueWrite takes its own address instead.
        /// </summary>
        private ushort _address;

        /// <summary>
        /// Raised for every parsed frame on the serial thread, including frames that do not match
        /// the current request and frames with a bad CRC.
        /// </summary>
        public event Action<BmsResponse> ResponseReceived;
        public event Action<BmsRequestResult> RequestCompleted;
        /// <summary>
        /// Raised after each write attempt, including retries and writes that threw.
        /// </summary>
        public event Action<byte[]> DataSent;

        public BmsClient(SerialPortService serial)
        {
            _serial = serial;
            _serial.DataReceived += OnDataReceived;
        }

        /// <summary>
        /// 以 8N1 打开串口
        /// </summary>
        public void Open(string portName, int baudRate)
        {
            _serial.Open(portName, baudRate);
        }

        /// <summary>
        /// 关闭串口，丢弃所有请求且不触发事件
        /// </summary>
        public void Close()
        {
            // Clearing first drops the pending request and its timer, so no callback or completion
            // event fires for it.
            ClearQueue();
            _serial.Close();
        }

        public void Dispose()
        {
            Close();
            // Unsubscribed before the service is disposed, so no further received bytes reach this
            // client.
            _serial.DataReceived -= OnDataReceived;
            _serial.Dispose();
        }

        public void SetAddress(ushort address)
        {
            lock (_sync)
            {
                _address = address;
            }
        }

        /// <summary>
        /// 丢弃所有未完成的请求（包括正在等待应答的），不触发事件
        /// </summary>
        public void ClearQueue()
        {
            lock (_sync)
            {
                _queue.Clear();
                _current = null;
                // Bumping the counter makes any timeout callback already scheduled for the dropped
                // request return without effect.
                _attempt++;
                StopTimer();
                _receiveBuffer.Clear();
            }
        }

        public void SendRead(ushort command, ushort length)
        {
            lock (_sync)
            {
                // The address is copied into the request now, so a later SetAddress does not
                // change requests already queued; Retries stays 0 and there is no callback.
                Enqueue(new BmsRequest { Address = _address, Command = command, Length = length, TimeoutMs = DefaultTimeoutMs });
            }
        }

        public void SendWrite(ushort command, byte[] data)
        {
            lock (_sync)
            {
                Enqueue(new BmsRequest { Address = _address, Command = command, IsWrite = true, Data = data, TimeoutMs = DefaultTimeoutMs });
            }
        }

        /// <summary>
        /// Unlike SendWrite, the caller chooses address, timeout and retry count, and receives a
        /// callback on success, error reply or timeout.
        /// </summary>
        public void QueueWrite(ushort address, ushort command, byte[] data, int timeoutMs, int retries, Action<BmsRequestResult> callback)
        {
            lock (_sync)
            {
                Enqueue(new BmsRequest
                {
                    Address = address,
                    Command = command,
                    IsWrite = true,
                    Data = data,
                    TimeoutMs = timeoutMs,
                    Retries = retries,
                    Callback = callback
                });
            }
        }

        /// <summary>
        /// 按协议组帧（不含发送）
        /// </summary>
        private static byte[] BuildFrame(BmsRequest request)
        {
            // Reads carry no payload, and a write with null Data sends an empty payload.
            byte[] data = request.IsWrite ? (request.Data ?? new byte[0]) : new byte[0];
            // Example: a read of command 0x0200 with Length 0x00FF to address 1 gives 00 01 03 02
            // 00 00 FF, followed by two CRC bytes.
            ushort length = request.IsWrite ? (ushort)data.Length : request.Length;
            byte[] frame = new byte[HeaderLength + data.Length + 2];
            int index = 0;
            ByteUtils.WriteUInt16(frame, ref index, request.Address);
            ByteUtils.WriteUInt8(frame, ref index, request.IsWrite ? FuncWrite : FuncRead);
            ByteUtils.WriteUInt16(frame, ref index, request.Command);
            ByteUtils.WriteUInt16(frame, ref index, length);
            Array.Copy(data, 0, frame, index, data.Length);
            AppendCrc(frame);
            return frame;
        }

        private static void AppendCrc(byte[] frame)
        {
            // The CRC covers every byte except the last two.
            ushort crc = ByteUtils.Crc16(frame, 0, frame.Length - 2);
            // The CRC goes low byte first, unlike the big-endian header fields.
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
        }

        private static BmsResponse ParseFrame(byte[] frame)
        {
            int index = 0;
            ushort address = ByteUtils.ReadUInt16(frame, ref index);
            byte func = ByteUtils.ReadByte(frame, ref index);
            ushort command = ByteUtils.ReadUInt16(frame, ref index);
            ushort length = ByteUtils.ReadUInt16(frame, ref index);
            // The received CRC, read low byte first.
            ushort crc = (ushort)(frame[frame.Length - 2] | (frame[frame.Length - 1] << 8));
            bool isError = (func & FuncErrorFlag) != 0;
            // OnDataReceived sized the frame from this same length field, so the copy stays in
            // bounds; error replies keep no data.
            byte[] data = new byte[isError ? 0 : length];
            Array.Copy(frame, index, data, 0, data.Length);
            // For an error reply with a nonzero length, the first byte after the header is the
            // error code. CrcValid is only recorded here, and it is up to the caller to act on it.
            return new BmsResponse
            {
                Address = address,
                Command = command,
                IsWrite = (func & ~FuncErrorFlag) == FuncWrite,
                IsError = isError,
                ErrorCode = isError && length > 0 ? frame[index] : (byte)0,
                Data = data,
                RawBytes = frame,
                CrcValid = crc == ByteUtils.Crc16(frame, 0, frame.Length - 2)
            };
        }

        /// <summary>
        /// 须在锁内调用
        /// </summary>
        private void Enqueue(BmsRequest request)
        {
            _queue.Enqueue(request);
            // When a request is in flight, the new one waits until Complete calls StartNext.
            if (_current == null)
            {
                StartNext();
            }
        }

        /// <summary>
        /// 须在锁内调用：取出下一个请求并发送
        /// </summary>
        private void StartNext()
        {
            _current = _queue.Count > 0 ? _queue.Dequeue() : null;
            if (_current != null)
            {
                // The retry budget is reset for each request.
                _retriesLeft = _current.Retries;
                WriteCurrent();
            }
        }

        /// <summary>
        /// 须在锁内调用：清空接收缓冲，写出当前请求的帧并启动超时
        /// </summary>
        private void WriteCurrent()
        {
            byte[] frame = BuildFrame(_current);
            // Cleared before the write so that stale bytes are not read as part of this reply.
            _receiveBuffer.Clear();
            // The timer is tagged with this attempt number, so OnTimeout ignores it if another
            // write or a ClearQueue has happened since.
            int attempt = ++_attempt;
            StopTimer();
            // One-shot timer: it fires once after TimeoutMs, with no period.
            _timeoutTimer = new Timer(OnTimeout, attempt, _current.TimeoutMs, Timeout.Infinite);
            try
            {
                _serial.Write(frame);
            }
            catch (Exception)
            {
                // 写失败（如串口已关闭）按无应答处理，由超时结束
            }
            // Raised while _sync is held, so DataSent handlers run inside the lock.
            DataSent?.Invoke(frame);
        }

        private void StopTimer()
        {
            if (_timeoutTimer != null)
            {
                _timeoutTimer.Dispose();
                _timeoutTimer = null;
            }
        }

        private void OnTimeout(object state)
        {
            BmsRequestResult result;
            lock (_sync)
            {
                // Drops stale callbacks, where the request has been completed, cleared or
                // rewritten since this timer was armed.
                if (_current == null || (int)state != _attempt)
                {
                    return;
                }
                // Example: Retries = 2 allows up to three writes in total before a Timeout result.
                if (_retriesLeft > 0)
                {
                    _retriesLeft--;
                    // The resend rearms the timer under a new attempt number.
                    WriteCurrent();
                    return;
                }
                result = new BmsRequestResult { Request = _current, State = BmsRequestState.Timeout };
                _current = null;
                StopTimer();
            }
            // Called after the lock is released, so the callback and event handlers do not run
            // while _sync is held.
            Complete(result);
        }

        private void OnDataReceived(byte[] bytes)
        {
            List<BmsResponse> responses = new List<BmsResponse>();
            BmsRequestResult result = null;
            lock (_sync)
            {
                _receiveBuffer.AddRange(bytes);
                while (_receiveBuffer.Count >= HeaderLength)
                {
                    // The frame size comes from the big-endian length field at bytes 5 and 6.
                    // Example: a length of 00 04 gives 7 + 4 + 2 = 13 bytes.
                    int total = HeaderLength + ((_receiveBuffer[5] << 8) | _receiveBuffer[6]) + 2;
                    if (_receiveBuffer.Count < total)
                    {
                        // A partial frame stays in the buffer until more bytes arrive.
                        break;
                    }
                    byte[] frame = _receiveBuffer.GetRange(0, total).ToArray();
                    _receiveBuffer.RemoveRange(0, total);
                    BmsResponse response = ParseFrame(frame);
                    responses.Add(response);
                    // Only the first frame with a valid CRC and the current address and command
                    // completes the request; the function byte is not compared. Other frames are
                    // still reported through ResponseReceived.
                    if (result == null && _current != null && response.CrcValid &&
                        response.Address == _current.Address && response.Command == _current.Command)
                    {
                        result = new BmsRequestResult
                        {
                            Request = _current,
                            State = response.IsError ? BmsRequestState.ErrorResponse : BmsRequestState.Success,
                            Response = response
                        };
                        _current = null;
                        StopTimer();
                    }
                }
            }
            // Events are raised outside the lock, in arrival order, before the completion.
            foreach (BmsResponse response in responses)
            {
                ResponseReceived?.Invoke(response);
            }
            if (result != null)
            {
                Complete(result);
            }
        }

        /// <summary>
        /// 请求已在锁内结束（_current 已清空）：先回调，再 RequestCompleted，然后发送下一个请求
        /// </summary>
        private void Complete(BmsRequestResult result)
        {
            // The per-request callback runs before the general RequestCompleted event.
            result.Request.Callback?.Invoke(result);
            RequestCompleted?.Invoke(result);
            lock (_sync)
            {
                // A handler may already have started a request by enqueueing while the line was
                // idle, so StartNext runs only when nothing is in flight.
                if (_current == null)
                {
                    StartNext();
                }
            }
        }
    }
}
