using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Control.Upgrade;

namespace Brireria.Core.Device.Control.Upgrade.Online;

/// <summary>
/// 可查询真实升级进度的升级接口
/// </summary>
public interface IOtaUpgradeRespository : IUpgradeRepository
{
    void GetUpgradeState(Action<ResultData<OtaUpgradeState>> onResult);
}

/// <summary>
/// 查询设备升级状态：本地升级与在线 OTA 升级各有其接口
/// </summary>
public class OtaUpgradeRespository : DeviceRepositoryBase, IOtaUpgradeRespository
{
    private readonly string _statePath;

    public OtaUpgradeRespository(DeviceModel deviceModel, bool isOnlineOta) : base(deviceModel)
    {
        _statePath = isOnlineOta ? "upgrade/ota/state/get" : "upgrade/state/get";
    }

    public void GetUpgradeState(Action<ResultData<OtaUpgradeState>> onResult) => Post(_statePath, null, onResult);
}
