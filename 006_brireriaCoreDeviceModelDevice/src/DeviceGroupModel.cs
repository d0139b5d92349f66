namespace brireria.Core.Device.Model.Device
{
    /// <summary>
    /// 设备分组
    /// </summary>
    public class DeviceGroupModel : BaseDeviceModel
    {
    }
}
