using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.Model.Upgrade;

namespace Brireria.Bll.Model.Upgrade;

/// <summary>
/// 升级列表中的一台设备
/// </summary>
public class UpgradeDeviceModel
{
    public UpgradeDeviceModel(DeviceModel deviceModel)
    {
        DeviceModel = deviceModel;
    }

    public DeviceModel DeviceModel { get; }

    /// <summary>
    /// 设备在线状态
    /// </summary>
    public DeviceStatus Status => DeviceModel.Status;

    public UpgradeState UpgradeState { get; set; } = UpgradeState.NotStart;

    /// <summary>
    /// 当前状态的进度（百分比）
    /// </summary>
    public long Progress { get; set; }

    /// <summary>
    /// 失败时显示的原因
    /// </summary>
    public string UpgradeFailedText { get; set; } = string.Empty;

    /// <summary>
    /// 所属本地升级包 Tab
    /// </summary>
    public string? PackageId { get; set; }

    /// <summary>
    /// 本次升级使用的本地升级包
    /// </summary>
    public PkgVersionInfoModel? ExecutingPkgInfo { get; set; }

    /// <summary>
    /// 在线升级的升级包
    /// </summary>
    public UpgradePackageInfo UpgradePackageInfo { get; set; } = new UpgradePackageInfo();
}

/// <summary>
/// 设备可用的在线升级包
/// </summary>
public class UpgradePackageInfo
{
    public GetUpgradePackageResult GetUpgradePackageResult1 { get; set; } = new GetUpgradePackageResult();
}
