/*
 * Reads the cloud and weather base URLs from environment variables on every access, so a changed
 * variable applies to the next read. An unset or empty variable falls back to the local default
 * address.
 */
namespace Config;

/// <summary>
/// 云服务地址（AI 美化、云账号登录、模版）与天气服务地址。环境变量 BRIRERIA_CLOUD_URL 可改指别处；
/// 默认指向本机的云服务替身 stubs/AiServiceStandIn。
/// </summary>
public static class CommonUrl
{
    public const string CloudUrlVariable = "BRIRERIA_CLOUD_URL";

    public const string DefaultCloudBaseUrl = "http://127.0.0.1:16680";

    /// <summary>
    /// 天气服务（城市查询）地址，环境变量 BRIRERIA_WEATHER_URL；默认同云服务替身
    /// </summary>
    public const string WeatherUrlVariable = "BRIRERIA_WEATHER_URL";

    public static string WeatherBaseUrl => Environment.GetEnvironmentVariable(WeatherUrlVariable) is { Length: > 0 } url
        ? url.TrimEnd('/')
        : DefaultCloudBaseUrl;

    /// <summary>
    /// 云节点（地区）标识，环境变量 BRIRERIA_CLOUD_NODE，未设时为空
    /// </summary>
    public static string NodeKey => Environment.GetEnvironmentVariable("BRIRERIA_CLOUD_NODE") ?? string.Empty;

    /// <summary>
    /// Follows the same fallback and trimming rule as WeatherBaseUrl.
    /// </summary>
    public static string CloudBaseUrl => Environment.GetEnvironmentVariable(CloudUrlVariable) is { Length: > 0 } url
        ? url.TrimEnd('/')
        : DefaultCloudBaseUrl;
}
