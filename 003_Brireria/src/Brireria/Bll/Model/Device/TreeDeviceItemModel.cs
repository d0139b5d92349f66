using brireria.Core.Device.Model.Device;

namespace Brireria.Bll.Model.Device;

/// <summary>
/// 设备树上的设备项
/// </summary>
public class TreeDeviceItemModel : TreeItemModel
{
    public DeviceModel DeviceModel { get; set; }
}
