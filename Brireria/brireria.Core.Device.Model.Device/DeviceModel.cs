namespace brireria.Core.Device.Model.Device;

/// <summary>
/// 设备（占位）：只有程序与排期服务用到的成员。006 的 DeviceModel.cs 进入构建时由它取代，本文件删去。
/// </summary>
public class DeviceModel
{
    /// <summary>
    /// 设备唯一标识
    /// </summary>
    public string Sn { get; set; }
}
