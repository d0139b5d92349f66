using Brireria.Core.Device.Control.Upgrade;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.Model.Upgrade;

namespace Brireria.Bll.Device.Maintenance
{
    /// <summary>
    /// 安卓应用安装执行器：传 APK 到设备并安装，设备不重启
    /// </summary>
    public class ApkInstallExecuter : AbsUpgradeExecuter
    {
        public ApkInstallExecuter(DeviceModel deviceModel, Task<string>? getMd5Task = null) : base(deviceModel, getMd5Task)
        {
        }

        public override void OnUpgrade(BaseUpgradeRequest baseUpgradeRequest, UpgradeCallback upgradeCallback)
        {
            // This is never online-triggered and never online OTA, so the APK is always
            // transferred before the command.
            Upgrade(baseUpgradeRequest, upgradeCallback, false, false);
        }

        protected override async Task SendUpgradeCommand(IUpgradeRepository upgradeRepository,
            BaseUpgradeRequest localUpgradeRequest, UpgradeCallback upgradeCallback, bool isOnlineTrigger = false)
        {
            // OnlyConfiguration is sent. The base class skips the reboot watch only if the
            // request's PackageType is Apk.
            await SendUpgradeCommand(upgradeRepository, localUpgradeRequest, upgradeCallback, UpdateType.OnlyConfiguration, isOnlineTrigger);
        }

        /// <summary>
        /// 设备接受安装命令即安装完成
        /// </summary>
        protected override void GetUpgradeProgress(UpgradeCallback upgradeCallback, bool isSystemPackage, string version,
            bool isOnlineTrigger = false, bool isLocalUpgrade = true)
        {
            // No state is polled. Success is reported as soon as the device accepts the command; a
            // rejected command never reaches here.
            upgradeCallback(UpgradeState.UpgradeSuccessed, null);
        }
    }
}
