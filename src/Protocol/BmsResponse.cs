/*
 * Decoded fields of one received frame, together with its raw bytes and the result of the CRC
 * check.
 */
namespace app_pc.Protocol
{
    /// <summary>
    /// 从串口收到的一帧应答
    /// </summary>
    public class BmsResponse
    {
        public ushort Address { get; set; }
        public ushort Command { get; set; }
        public bool IsWrite { get; set; }
        public bool IsError { get; set; }
        public byte ErrorCode { get; set; }

        /// <summary>
        /// 应答数据；写应答和错误应答为空数组
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// 整帧原始字节
        /// </summary>
        public byte[] RawBytes { get; set; }

        /// <summary>
        /// Compares the received CRC with one computed over the frame; frames are kept even when
        /// this is false.
        /// </summary>
        public bool CrcValid { get; set; }
    }
}
