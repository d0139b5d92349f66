/*
 * The outcome of a batch operation for one device, identified by its serial number and display
 * name.
 */
namespace Brireria.Bll.Model.Device;

/// <summary>
/// 对一台设备批量操作的结果，FailReason 为失败原因的资源键
/// </summary>
public class DeviceOperationResult
{
    public string Sn { get; set; }

    public string DeviceName { get; set; }

    public bool Success { get; set; }

    public string FailReason { get; set; }
}
