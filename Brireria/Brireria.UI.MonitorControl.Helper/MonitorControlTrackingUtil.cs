/*
 * Reports the result of terminal-control operations to the tracking helper. Each report carries
 * the page, the device serial, a terminal type derived from the device type, and the model id.
 * TrackDeviceAction is the shorthand for the main control page.
 */
using brireria.Core.Device.Model.Device;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;

namespace Brireria.UI.MonitorControl.Helper;

/// <summary>
/// 终端控制页的设备操作结果埋点
/// </summary>
public static class MonitorControlTrackingUtil
{
    /// <summary>
    /// 主控制页上对单台设备的操作
    /// </summary>
    public static void TrackDeviceAction(TerminalControlOperationType operationType, DeviceModel? device, bool success,
        string value, string reason) =>
        TrackOperationResult(operationType, ControlPageName.Main, device, success, value, reason);

    /// <summary>
    /// 没有设备或设备没有序列号时不上报；ESP32C3 之外的设备都按 ESP32 上报
    /// </summary>
    public static void TrackOperationResult(TerminalControlOperationType operationType, ControlPageName pageName, DeviceModel? device,
        bool success, string value, string reason)
    {
        // A null device, or a serial that is empty or whitespace, means nothing is reported.
        if (device == null || string.IsNullOrWhiteSpace(device.Sn))
        {
            return;
        }

        var terminalType = OperationTypeConverter.ToTerminalTypeString(
            device.DeviceType == DeviceType.ESP32C3 ? TerminalType.ESP32C3 : TerminalType.ESP32);
        TerminalControlTrackingHelper.Track(operationType, pageName, terminalType, device.Sn, success, value, reason,
            device.ModelId.ToString());
    }
}
