namespace app_pc.Protocol
{
    /// <summary>
    /// 请求的完成状态
    /// </summary>
    public enum BmsRequestState
    {
        Success,
        Timeout,
        ErrorResponse
    }

    /// <summary>
    /// 请求完成的结果；超时时 Response 为 null
    /// </summary>
    public class BmsRequestResult
    {
        public BmsRequest Request { get; set; }
        public BmsRequestState State { get; set; }
        public BmsResponse Response { get; set; }
    }
}
