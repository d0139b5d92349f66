using brireria.Core.Device.Model.Protocol;

namespace Brireria.Core.Device.Control.Upgrade;

/// <summary>
/// 设备升级接口
/// </summary>
public interface IUpgradeRepository
{
    /// <summary>
    /// 让设备开始升级：本地升级安装已传到设备的升级包，在线 OTA 由设备自行下载
    /// </summary>
    Task<ResultData<object>> StartUpgradeAsync(UpgradeCommand command);
}
