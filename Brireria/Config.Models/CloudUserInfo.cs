/*
 * Holds the signed-in account. The strings start empty rather than null.
 */
namespace Config.Models;

/// <summary>
/// 已登录的云账号
/// </summary>
public class CloudUserInfo
{
    public string UserName { get; set; } = string.Empty;

    /// <summary>登录令牌，调用云服务时带上</summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>账号所在的云节点（地区），模版按它筛选</summary>
    public string NodeName { get; set; } = string.Empty;
}
