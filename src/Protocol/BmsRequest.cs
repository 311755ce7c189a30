/*
 * Describes one queued request: address, command, read length or write payload, timeout, retry
 * count and an optional callback that BmsClient invokes when the request finishes.
 */
using System;

namespace app_pc.Protocol
{
    /// <summary>
    /// 一条排队发送的请求
    /// </summary>
    public class BmsRequest
    {
        public ushort Address { get; set; }
        public ushort Command { get; set; }
        public bool IsWrite { get; set; }

        /// <summary>
        /// 写请求携带的数据
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// 读请求希望读取的字节数
        /// </summary>
        public ushort Length { get; set; }

        public int TimeoutMs { get; set; }
        /// <summary>
        /// Extra resends after a timeout; zero means a single attempt.
        /// </summary>
        public int Retries { get; set; }
        public Action<BmsRequestResult> Callback { get; set; }
    }
}
