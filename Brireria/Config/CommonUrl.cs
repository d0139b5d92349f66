namespace Config;

/// <summary>
/// 云服务地址（AI 美化、云账号登录）。环境变量 BRIRERIA_CLOUD_URL 可改指别处；
/// 默认指向本机的云服务替身 stubs/AiServiceStandIn。
/// </summary>
public static class CommonUrl
{
    public const string CloudUrlVariable = "BRIRERIA_CLOUD_URL";

    public const string DefaultCloudBaseUrl = "http://127.0.0.1:16680";

    public static string CloudBaseUrl => Environment.GetEnvironmentVariable(CloudUrlVariable) is { Length: > 0 } url
        ? url.TrimEnd('/')
        : DefaultCloudBaseUrl;
}
