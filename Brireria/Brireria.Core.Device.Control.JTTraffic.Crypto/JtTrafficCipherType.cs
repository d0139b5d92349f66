namespace Brireria.Core.Device.Control.JTTraffic.Crypto;

/// <summary>
/// Jt 设备协议加密类型
/// </summary>
public enum JtTrafficCipherType
{
    /// <summary>
    /// 不加密
    /// </summary>
    None = 0,
}
