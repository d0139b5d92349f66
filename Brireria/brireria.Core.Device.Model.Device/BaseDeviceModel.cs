namespace brireria.Core.Device.Model.Device
{
    /// <summary>
    /// 设备树节点（设备与分组）的基类
    /// </summary>
    public abstract class BaseDeviceModel
    {
    }
}
