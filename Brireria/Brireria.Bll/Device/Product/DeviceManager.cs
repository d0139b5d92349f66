using System.Collections.Concurrent;
using Base.MessageCenter;
using brireria.Core.Device.Model.Auth;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Protocol;
using Brireria.Base.Log;
using Brireria.Base.Utils.Models;

namespace Brireria.Bll.Device.Product;

/// <summary>
/// 设备正在进行的动作
/// </summary>
public enum DeviceAction
{
    None,

    /// <summary>
    /// 重启中
    /// </summary>
    Restart,
}

/// <summary>
/// 设备管理：设备正在进行的动作，以及设备的在线状态。
/// 在线状态由探测设备得来：设备不再应答即离线，重新应答即上线并带回当前版本；
/// 每次变化都以 "DeviceStatusChanged{Sn}" 发布该设备。
/// </summary>
public class DeviceManager : NormalSingleton<DeviceManager>
{
    private readonly ConcurrentDictionary<string, DeviceAction> _deviceActions = new();

    /// <summary>
    /// 探测设备的间隔
    /// </summary>
    public TimeSpan ProbeInterval { get; set; } = TimeSpan.FromSeconds(2);

    public void UpdateDeviceAction(string sn, DeviceAction action)
    {
        NLogHelper.LogInfo(LogModuleType.Device, $"{sn} 设备动作：{action}");
        // Only the latest action is kept for each serial number.
        _deviceActions[sn] = action;
    }

    /// <summary>
    /// 跟踪设备的在线状态，直到设备离线后重新上线，或 token 取消
    /// </summary>
    public void WatchDeviceStatus(DeviceModel deviceModel, CancellationToken token)
    {
        _ = WatchAsync(deviceModel, token);
    }

    private async Task WatchAsync(DeviceModel deviceModel, CancellationToken token)
    {
        // Only the first failed probe publishes Offline. Later failures publish nothing more.
        bool wasOffline = false;
        try
        {
            while (!token.IsCancellationRequested)
            {
                var result = await GatewayProtocol.Instance.SendAsync<FirmwareVersionInfo>(deviceModel, "/terminal/core/v1/sys/version/get").ConfigureAwait(false);
                if (!result.IsSuccess && !wasOffline)
                {
                    wasOffline = true;
                    deviceModel.Status = DeviceStatus.Offline;
                    PublishStatusChanged(deviceModel);
                }
                else if (result.IsSuccess && wasOffline)
                {
                    // A successful probe before any failure just keeps waiting. The watch ends
                    // only after the device has gone offline and answered again.
                    deviceModel.Version = result.Data;
                    deviceModel.Status = DeviceStatus.Online;
                    // The pending action, such as Restart, is cleared once the device is back.
                    _deviceActions.TryRemove(deviceModel.Sn, out _);
                    PublishStatusChanged(deviceModel);
                    return;
                }

                // Cancelling ends the delay with OperationCanceledException. A probe in flight is
                // not given the token and finishes first.
                await Task.Delay(ProbeInterval, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            NLogHelper.LogInfo(LogModuleType.Device, $"{deviceModel.Sn} 停止跟踪设备状态");
        }
    }

    private void PublishStatusChanged(DeviceModel deviceModel)
    {
        NLogHelper.LogInfo(LogModuleType.Device, $"{deviceModel.Sn} 设备状态：{deviceModel.Status}");
        // The topic includes the Sn, so subscribers listen per device.
        MessageCenter.Instance.Publish(this, new MessageEventArgs($"DeviceStatusChanged{deviceModel.Sn}", deviceModel));
    }
}
