namespace Config;

/// <summary>
/// 界面语言对应的云服务语言标记
/// </summary>
public static class LanguageHelper
{
    /// <summary>
    /// 如 zh_CN 为 "zh-CN"
    /// </summary>
    public static string GetCurrentCloudLanguageTag() => CommonAppConfig.AppCurrentLanguage.ToString().Replace('_', '-');
}
