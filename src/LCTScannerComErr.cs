namespace BriraRia.Correct.LCTScannerCommunicate
{
    /// <summary>
    /// Every method returns Success for a completed call. ParaError means the input was rejected
    /// before anything was sent.
    /// </summary>
    public enum LCTScannerComErr
    {
        /// <summary>
        /// 成功
        /// </summary>
        Success = 0,
        /// <summary>
        /// 网络错误
        /// </summary>
        NetError = 1,
        /// <summary>
        /// 超时错误
        /// </summary>
        TimeOut = 2,
        /// <summary>
        /// 参数错误
        /// </summary>
        ParaError
    }
}
