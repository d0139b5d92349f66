using brireria.Core.Device.Model.Auth;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Protocol;
using Brireria.Base.Log;
using Brireria.Base.Utils.Models;

namespace Brireria.Bll.Device.Product;

/// <summary>
/// 自动登录：用设备保存的密码登录设备，登录后设备带回令牌与版本
/// </summary>
public class AutoLoginHelper : NormalSingleton<AutoLoginHelper>
{
    /// <summary>
    /// 登录设备，结果（是否登录成功）经 callback 返回
    /// </summary>
    public void CheckAndAutoLogin(DeviceModel device, bool isManualLogin, Action<bool> callback, string tag)
    {
        // Returns at once. The result arrives only through callback, possibly on a thread-pool
        // thread.
        _ = LoginAsync(device, isManualLogin, callback, tag);
    }

    private static async Task LoginAsync(DeviceModel device, bool isManualLogin, Action<bool> callback, string tag)
    {
        // A null password is sent as an empty string.
        var result = await GatewayProtocol.Instance.SendAsync<LoginInfo>(device, "/terminal/core/v1/sys/login", new { password = device.Password ?? string.Empty }).ConfigureAwait(false);
        bool success = result.IsSuccess && result.Data != null;
        if (success)
        {
            // Token and version are replaced only on success. A failed login keeps the previous
            // values.
            device.Token = result.Data.Token;
            device.Version = result.Data.Version;
        }

        NLogHelper.LogInfo(LogModuleType.Device, $"{device.Sn} 自动登录 tag={tag} manual={isManualLogin} success={success} code={result.Code}");
        // callback may be null.
        callback?.Invoke(success);
    }
}
