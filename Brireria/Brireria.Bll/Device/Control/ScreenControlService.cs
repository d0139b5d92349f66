using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Base.Log;
using Brireria.Base.Utils.Models;
using Brireria.Core.Device.Control.ScreenConfig;
using Brireria.Core.Device.Control.ScreenConfig.Model;

namespace Brireria.Bll.Device.Control;

/// <summary>
/// 屏幕配置：读取与设置设备的真实分辨率。单例，请求发往最后一次 SetDeviceModel 的设备；
/// 未设置设备时请求被丢弃，不回调。
/// </summary>
public class ScreenControlService : NormalSingleton<ScreenControlService>
{
    private ScreenConfigRepository _screenConfigRepository;

    public DeviceModel DeviceModel { get; private set; }

    public void SetDeviceModel(DeviceModel deviceModel)
    {
        NLogHelper.LogInfo($"设置屏幕配置中设备：{deviceModel?.AliasName}");
        DeviceModel = deviceModel;
        // Setting a null device clears the repository. Later requests are then dropped without
        // calling back.
        _screenConfigRepository = deviceModel == null ? null : new DeviceControlRepositories(deviceModel).ScreenConfigRepository;
    }

    public void GetRealScreenResolution(Action<ResultData<ScreenResolution>> onResult)
    {
        // With no device set, onResult is never called, so callers must not wait for it.
        _screenConfigRepository?.GetRealScreenResolution(onResult);
    }

    public void SetRealScreenResolution(int width, int height, Action<ResultData<object>> onResult)
    {
        // With no device set, onResult is never called.
        _screenConfigRepository?.SetRealScreenResolution(width, height, onResult);
    }
}
