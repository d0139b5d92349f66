using brireria.Core.Device.Model.Device;

namespace Brireria.Bll.Model.Device;

/// <summary>
/// 设备树中的一台设备
/// </summary>
public class TreeDeviceItemModel : TreeItemModel
{
    public DeviceModel DeviceModel { get; set; }
}
