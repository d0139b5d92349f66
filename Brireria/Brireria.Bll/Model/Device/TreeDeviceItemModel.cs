/*
 * A device node for the device tree. Its name, status, IP and serial are read live from the
 * wrapped DeviceModel rather than stored. Refresh raises a change with an empty property name,
 * which by INotifyPropertyChanged convention tells bindings to re-read every property.
 */
using brireria.Core.Device.Model.Device;

namespace Brireria.Bll.Model.Device;

/// <summary>
/// 设备树上的设备项，名称、状态、IP 与 SN 取自设备
/// </summary>
public class TreeDeviceItemModel : TreeItemModel
{
    public TreeDeviceItemModel()
    {
    }

    public TreeDeviceItemModel(DeviceModel deviceModel)
    {
        DeviceModel = deviceModel;
        // Id is fixed here from the serial, so a later change to the device's Sn does not update
        // it.
        Id = deviceModel?.Sn;
        // This assignment routes through the overriding setter, which writes the alias back onto
        // the same device and raises a refresh.
        Name = deviceModel?.AliasName;
    }

    public DeviceModel DeviceModel { get; set; }

    public override string Name
    {
        get => DeviceModel?.AliasName;
        set
        {
            // The setter writes through to the device, so a DeviceModel must be present before
            // Name is assigned.
            DeviceModel.AliasName = value;
            Refresh();
        }
    }

    public override DeviceStatus Status => DeviceModel?.Status ?? DeviceStatus.Offline;

    public override string IpAddress => DeviceModel?.IpAddress;

    public override string SN => DeviceModel?.Sn;

    /// <summary>
    /// 设备信息变化后通知界面刷新
    /// </summary>
    public void Refresh() => RaisePropertyChanged(string.Empty);
}
