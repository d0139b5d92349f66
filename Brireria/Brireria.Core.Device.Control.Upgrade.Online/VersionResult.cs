namespace Brireria.Core.Device.Control.Upgrade.Online;

/// <summary>
/// 设备从云端得知的在线升级包
/// </summary>
public class VersionResult
{
    public string Version { get; set; }

    /// <summary>
    /// 下载地址
    /// </summary>
    public string Url { get; set; }
}
