using Brireria.Core.Device.Model.Upgrade;

namespace Brireria.Core.Device.Control.Upgrade;

/// <summary>
/// 升级命令
/// </summary>
public class UpgradeCommand
{
    /// <summary>
    /// 升级包文件名（本地升级为已传到设备的文件）
    /// </summary>
    public string FileName { get; set; }

    public string Md5 { get; set; }

    /// <summary>
    /// 目标版本
    /// </summary>
    public string Version { get; set; }

    public long Size { get; set; }

    /// <summary>
    /// 下载地址（在线 OTA）
    /// </summary>
    public string Url { get; set; }

    public bool IsSystemPackage { get; set; }

    public UpdateType UpdateType { get; set; }

    public PackageType PackageType { get; set; }

    /// <summary>
    /// 安卓应用：安装后启动、开机自启
    /// </summary>
    public bool StartupAfterInstalled { get; set; }

    public bool StartupAfterBoot { get; set; }
}
