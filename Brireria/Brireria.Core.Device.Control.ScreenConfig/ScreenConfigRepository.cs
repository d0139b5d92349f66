/*
 * Reads and writes a device's real screen resolution through the inherited Post, with one API path
 * per operation.
 */
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Control.ScreenConfig.Model;

namespace Brireria.Core.Device.Control.ScreenConfig;

/// <summary>
/// 设备屏幕配置：真实分辨率
/// </summary>
public class ScreenConfigRepository : DeviceRepositoryBase
{
    public ScreenConfigRepository(DeviceModel deviceModel) : base(deviceModel)
    {
    }

    public void GetRealScreenResolution(Action<ResultData<ScreenResolution>> onResult) => Post("screen/resolution/get", null, onResult);

    /// <summary>
    /// Width and height form the body, and the callback receives an untyped result.
    /// </summary>
    public void SetRealScreenResolution(int width, int height, Action<ResultData<object>> onResult) =>
        Post("screen/resolution/set", new { width, height }, onResult);
}
