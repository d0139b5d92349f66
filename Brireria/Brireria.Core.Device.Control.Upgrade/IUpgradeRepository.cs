namespace Brireria.Core.Device.Control.Upgrade;

/// <summary>
/// 设备升级接口
/// </summary>
public interface IUpgradeRepository
{
}
