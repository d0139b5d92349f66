namespace Brireria.Core.Device.Model.Upgrade
{
    /// <summary>
    /// 升级状态回调：状态与随状态的结果（进度或失败原因，可为空）
    /// </summary>
    public delegate void UpgradeCallback(UpgradeState upgradeState, BaseUpgradeResult? baseUpgradeResult);

    /// <summary>
    /// 升级包类型
    /// </summary>
    public enum PackageType
    {
        /// <summary>
        /// 固件（系统或主程序）
        /// </summary>
        Firmware,

        /// <summary>
        /// 安卓应用
        /// </summary>
        Apk,
    }

    /// <summary>
    /// 升级命令的更新方式
    /// </summary>
    public enum UpdateType
    {
        OnlyConfiguration,

        /// <summary>
        /// 降级：设备接受低于当前的版本
        /// </summary>
        Degrade,
    }
}
