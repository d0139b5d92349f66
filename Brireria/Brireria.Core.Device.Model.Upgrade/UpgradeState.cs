namespace Brireria.Core.Device.Model.Upgrade
{
    /// <summary>
    /// 设备升级状态
    /// </summary>
    public enum UpgradeState
    {
        /// <summary>
        /// 未开始
        /// </summary>
        NotStart,

        /// <summary>
        /// 等待升级（排队）
        /// </summary>
        Waiting,

        /// <summary>
        /// 上位机下载升级包中
        /// </summary>
        DownLoading,
        DownLoadFailed,

        /// <summary>
        /// 设备自行下载升级包中（在线 OTA）
        /// </summary>
        DeviceDownloading,
        DeviceDownloadFailed,

        /// <summary>
        /// 升级包传输到设备中
        /// </summary>
        Transferring,
        TransferFailed,
        TransferCompleted,

        SendUpgradeCommandFailed,
        SendOtaUpgradeCommandFailed,

        /// <summary>
        /// 读取设备升级状态失败
        /// </summary>
        GetOTAUpgradeStateFailed,

        /// <summary>
        /// 设备安装中
        /// </summary>
        Upgrading,

        /// <summary>
        /// 设备安装中（在线 OTA）
        /// </summary>
        OtaUpgrading,

        /// <summary>
        /// 设备重启中
        /// </summary>
        Restarting,

        UpgradeSuccessed,

        /// <summary>
        /// 升级失败（上位机判定：超时、版本不符等）
        /// </summary>
        UpgradeFailed,

        /// <summary>
        /// 升级失败（设备报告，带设备错误码）
        /// </summary>
        UpgradeFail,

        /// <summary>
        /// 设备已在升级中
        /// </summary>
        FailUpgrading,

        UnknownFailed,
    }

    public static class UpgradeStateExtensions
    {
        /// <summary>
        /// 是否在升级任务中（排队到重启）
        /// </summary>
        public static bool IsUpgrading(this UpgradeState state)
        {
            return state is UpgradeState.Waiting or UpgradeState.DownLoading or UpgradeState.DeviceDownloading
                or UpgradeState.Transferring or UpgradeState.TransferCompleted or UpgradeState.Upgrading
                or UpgradeState.OtaUpgrading or UpgradeState.Restarting;
        }

        /// <summary>
        /// 升级是否已结束（成功或失败）
        /// </summary>
        public static bool IsUpgradeComplete(this UpgradeState state)
        {
            return state != UpgradeState.NotStart && !state.IsUpgrading();
        }
    }
}
