namespace brireria.Core.Device.Model.Protocol;

/// <summary>
/// 设备请求的结果（占位，设备通信层进入构建时由它取代）
/// </summary>
public class ResultData<T>
{
}
