/*
 * Holds one device login, a user name and a password, serialized with camelCase names into the
 * command file.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Brireria.Core.Program.Models.JsonModel.USBProgram;

/// <summary>
/// 命令文件里的设备登录信息
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class AuthenticUserInfo
{
    public string UserName { get; set; }

    public string PassWord { get; set; }
}
