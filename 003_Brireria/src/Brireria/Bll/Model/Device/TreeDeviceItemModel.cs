using brireria.Core.Device.Model.Device;

namespace Brireria.Bll.Model.Device;

/// <summary>
/// 设备树上的设备项
/// </summary>
public class TreeDeviceItemModel : TreeItemModel
{
    public TreeDeviceItemModel()
    {
    }

    public TreeDeviceItemModel(DeviceModel deviceModel)
    {
        DeviceModel = deviceModel;
        Id = deviceModel?.Sn;
        Name = deviceModel?.AliasName;
    }

    public DeviceModel DeviceModel { get; set; }

    public override string SN => DeviceModel?.Sn;

    public override string IpAddress => DeviceModel?.IpAddress;

    public DeviceStatus Status => DeviceModel?.Status ?? DeviceStatus.Offline;
}
