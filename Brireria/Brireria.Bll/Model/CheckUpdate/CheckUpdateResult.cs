/*
 * Plain data holders for a software update check: product identity, package download address,
 * checksum and size. They also carry a description object and a version name and code pair.
 */
namespace Brireria.Bll.Model.CheckUpdate;

/// <summary>
/// 软件升级检查的结果
/// </summary>
public class CheckUpdateResult
{
    public string ProductType { get; set; }

    public string ProductModel { get; set; }

    public string ProductVersion { get; set; }

    /// <summary>
    /// 升级包下载地址
    /// </summary>
    public string DownloadAddress { get; set; }

    public string Md5 { get; set; }

    public long Size { get; set; }

    public UGDescription UpgradeDescription { get; set; }

    public AnnexesDescription AnnexesDescription { get; set; }
}

/// <summary>
/// 升级说明
/// </summary>
public class UGDescription
{
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// 由云端的版本说明文本生成
    /// </summary>
    public static UGDescription FromVersionDesc(string? versionDesc)
    {
        // A null cloud description becomes an empty string, so an instance built this way never
        // has a null Description.
        return new UGDescription { Description = versionDesc ?? string.Empty };
    }
}

/// <summary>
/// 版本名称与版本号
/// </summary>
public class AnnexesDescription
{
    public string VersionName { get; set; }

    public long VersionCode { get; set; }
}
