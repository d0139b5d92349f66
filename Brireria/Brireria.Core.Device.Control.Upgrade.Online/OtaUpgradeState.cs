namespace Brireria.Core.Device.Control.Upgrade.Online;

/// <summary>
/// 设备 OTA 升级状态
/// </summary>
public class OtaUpgradeState
{
    /// <summary>
    /// 0 空闲，1 下载中，2 安装中，3 安装完成（即将重启），4 失败
    /// </summary>
    public int State { get; set; }

    /// <summary>
    /// 当前阶段的进度（百分比）
    /// </summary>
    public int Progress { get; set; }

    /// <summary>
    /// 失败时的错误码
    /// </summary>
    public int ErrorCode { get; set; }

    public string Description { get; set; }
}
