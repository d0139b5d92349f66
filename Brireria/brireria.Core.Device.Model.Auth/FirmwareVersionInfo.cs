namespace brireria.Core.Device.Model.Auth;

/// <summary>
/// 固件版本（登录后由设备返回）
/// </summary>
public class FirmwareVersionInfo
{
    /// <summary>
    /// 系统版本，如 H5V1.0.3
    /// </summary>
    public string SystemVersion { get; set; }

    /// <summary>
    /// 系统版本名称，如 1.16.0
    /// </summary>
    public string SystemVersionName { get; set; }

    /// <summary>
    /// 终端主程序版本
    /// </summary>
    public string TerminalMainVersion { get; set; }

    /// <summary>
    /// 固件支持的地区，空表示全球
    /// </summary>
    public List<SupportRegionInfo> SupportRegion { get; set; }
}

/// <summary>
/// 固件支持的地区
/// </summary>
public class SupportRegionInfo
{
    /// <summary>
    /// 地区代码，GLOBAL 表示全球
    /// </summary>
    public string Region { get; set; }
}
