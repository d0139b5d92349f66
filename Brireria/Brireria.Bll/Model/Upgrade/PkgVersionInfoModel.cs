namespace Brireria.Bll.Model.Upgrade;

/// <summary>
/// 本地升级包信息
/// </summary>
public class PkgVersionInfoModel
{
    /// <summary>
    /// 升级包文件路径
    /// </summary>
    public string Path { get; set; } = string.Empty;

    public string PkgVersion { get; set; } = string.Empty;

    public long Size { get; set; }

    public bool IsSystemPackage { get; set; }
}

/// <summary>
/// 升级方式
/// </summary>
public enum UpgradeMethodType
{
    OnLine,
    USB,
    LocalDegrade,
}

/// <summary>
/// 能否升级的检查结果
/// </summary>
public enum CheckIsCanUpgradeResult
{
    CanUpgrade,
    ProductNotSupported,
    VersionLower,
    VerificationFailed,
}
