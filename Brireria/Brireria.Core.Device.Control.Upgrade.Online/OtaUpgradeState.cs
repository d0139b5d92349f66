namespace Brireria.Core.Device.Control.Upgrade.Online;

/// <summary>
/// 设备 OTA 升级状态
/// </summary>
public class OtaUpgradeState
{
}
