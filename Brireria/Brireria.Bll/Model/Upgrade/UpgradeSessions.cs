/*
 * Upgrade sessions. An online session is a list of devices. A package session adds a file, an
 * upgrade method and package info under its own generated id. Both judge busyness from each
 * device's UpgradeState through IsUpgrading.
 */
using Brireria.Core.Device.Model.Upgrade;

namespace Brireria.Bll.Model.Upgrade;

/// <summary>
/// 在线升级会话：一组待升级的设备
/// </summary>
public class OnlineUpgradeSession
{
    public List<UpgradeDeviceModel> Devices { get; } = new();

    public bool HasUpgradingDevices => Devices.Any(d => d.UpgradeState.IsUpgrading());

    /// <summary>
    /// Matches by serial, so a device counts only if it is in this session's list and still
    /// upgrading.
    /// </summary>
    public bool IsDeviceInUpgradeTask(string sn) => Devices.Any(d => d.DeviceModel.Sn == sn && d.UpgradeState.IsUpgrading());
}

/// <summary>
/// 本地升级包会话（一个升级包文件一个 Tab）
/// </summary>
public class UpgradePackageSession : OnlineUpgradeSession
{
    /// <summary>
    /// 32 hex digits with no hyphens, new for each session instance.
    /// </summary>
    public string PackageId { get; } = Guid.NewGuid().ToString("N");

    public UpgradeMethodType Method { get; set; }

    public string FilePath { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public PkgVersionInfoModel PkgInfo { get; set; } = new PkgVersionInfoModel();

    /// <summary>
    /// 没有升级中的设备时才能删除
    /// </summary>
    public bool CanDelete => !HasUpgradingDevices;
}
