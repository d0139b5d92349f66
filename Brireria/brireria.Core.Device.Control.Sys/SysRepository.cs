/*
 * Wraps device system requests as Task-returning calls through the base PostTask, each on a fixed
 * sys/ path. The supported-function query returns a typed payload, and the others return object.
 */
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;

namespace brireria.Core.Device.Control.Sys;

/// <summary>
/// 设备的系统请求：支持的功能、别名、退出登录、修改密码
/// </summary>
public class SysRepository : DeviceRepositoryBase
{
    public SysRepository(DeviceModel deviceModel) : base(deviceModel)
    {
    }

    public Task<ResultData<SupportedFunctionConfig>> GetSupportedFunctionAsync() => PostTask<SupportedFunctionConfig>("sys/function/get");

    public Task<ResultData<object>> SetAliasAsync(string aliasName) => PostTask<object>("sys/alias/set", new { aliasName });

    public Task<ResultData<object>> LogoutAsync() => PostTask<object>("sys/logout");

    /// <summary>
    /// Both passwords travel together in one anonymous body.
    /// </summary>
    public Task<ResultData<object>> ModifyPasswordAsync(string oldPassword, string newPassword) =>
        PostTask<object>("sys/password/modify", new { oldPassword, newPassword });
}
