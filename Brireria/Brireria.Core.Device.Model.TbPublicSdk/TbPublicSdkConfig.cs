namespace Brireria.Core.Device.Model.TbPublicSdk;

/// <summary>
/// TB 公版 SDK 配置
/// </summary>
public class TbPublicSdkConfig
{
}
