/*
 * Holds the session token and firmware version a device login returns.
 */
namespace brireria.Core.Device.Model.Auth;

/// <summary>
/// 登录设备的结果
/// </summary>
public class LoginInfo
{
    public string Token { get; set; }

    public FirmwareVersionInfo Version { get; set; }
}
