/*
 * Carries the cloud's upgrade check reply: package name, version text and number, release notes,
 * download address, and the package's MD5 and size.
 */
namespace Config.Upgrade;

/// <summary>
/// 云端软件升级检查的回包
/// </summary>
public class CloudDesktopCheckResponse
{
    public string PackageName { get; set; }

    public string Version { get; set; }

    public long VersionCode { get; set; }

    /// <summary>
    /// 版本说明
    /// </summary>
    public string VersionDesc { get; set; }

    /// <summary>
    /// 升级包下载地址
    /// </summary>
    public string Url { get; set; }

    public string Md5 { get; set; }

    public long Size { get; set; }
}
