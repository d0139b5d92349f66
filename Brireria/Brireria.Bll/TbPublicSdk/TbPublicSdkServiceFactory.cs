using brireria.Core.Device;
using brireria.Core.Device.Model.Device;

namespace Brireria.Bll.TbPublicSdk;

/// <summary>
/// [BLL工厂] TB公版SDK服务工厂
/// </summary>
public static class TbPublicSdkServiceFactory
{
    /// <summary>
    /// 创建 TB 公版 SDK 服务实例。
    /// </summary>
    public static ITbPublicSdkService Create(DeviceModel device)
    {
        // A new repository set is created on every call, so each service is bound to the device it
        // was created for.
        var repos = new DeviceControlRepositories(device);
        return new TbPublicSdkService(repos.TbPublicSdkCore);
    }
}
