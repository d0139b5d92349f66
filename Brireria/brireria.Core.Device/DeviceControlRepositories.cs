using brireria.Core.Device.Control.Play;
using brireria.Core.Device.Model.Device;

namespace brireria.Core.Device;

/// <summary>
/// 一台设备的各控制仓库（占位：只有节目服务用到的播放仓库；设备通信层进入构建时由它取代）
/// </summary>
public class DeviceControlRepositories
{
    public DeviceControlRepositories(DeviceModel deviceModel)
    {
    }

    public IPlayRepository PlayRepository { get; }
}
