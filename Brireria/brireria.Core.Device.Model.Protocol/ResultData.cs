namespace brireria.Core.Device.Model.Protocol;

/// <summary>
/// 设备请求的结果。Code 为 0 表示成功，其余为设备或本地的错误码。
/// </summary>
public class ResultData<T>
{
    public bool IsSuccess { get; set; }

    public int Code { get; set; }

    public string Message { get; set; }

    public T Data { get; set; }

    /// <summary>
    /// 设备返回的原始报文
    /// </summary>
    public string OriginalMessage { get; set; }

    /// <summary>
    /// 设备返回的原始 data 字段（本地错误时为附带信息，如设备 SN）
    /// </summary>
    public string OriginalData { get; set; }

    /// <summary>
    /// Success pairs IsSuccess true with Code 0. Message and the original fields are left for the
    /// caller to fill.
    /// </summary>
    public static ResultData<T> Success(T data)
    {
        return new ResultData<T> { IsSuccess = true, Code = 0, Data = data };
    }

    /// <summary>
    /// IsSuccess is always false here, and Data stays at its default.
    /// </summary>
    public static ResultData<T> Error(int code, string message = null, string originalMessage = null, string originalData = null)
    {
        return new ResultData<T> { IsSuccess = false, Code = code, Message = message, OriginalMessage = originalMessage, OriginalData = originalData };
    }
}
