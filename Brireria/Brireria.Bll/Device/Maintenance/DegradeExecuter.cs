using Brireria.Core.Device.Control.Upgrade;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.Model.Upgrade;

namespace Brireria.Bll.Device.Maintenance
{
    /// <summary>
    /// 降级执行器：与升级相同，升级命令允许设备装低于当前的版本
    /// </summary>
    public class DegradeExecuter : UpgradeExecuter
    {
        public DegradeExecuter(DeviceModel deviceModel, Task<string>? getMd5Task = null) : base(deviceModel, getMd5Task)
        {
        }

        protected override async Task SendUpgradeCommand(IUpgradeRepository upgradeRepository,
            BaseUpgradeRequest localUpgradeRequest, UpgradeCallback upgradeCallback, bool isOnlineTrigger = false)
        {
            // Transfer and progress tracking are inherited unchanged. Only the update type in the
            // command differs.
            await SendUpgradeCommand(upgradeRepository, localUpgradeRequest, upgradeCallback, UpdateType.Degrade, isOnlineTrigger);
        }
    }
}
