namespace Config;

/// <summary>
/// 程序的公共配置
/// </summary>
public static class CommonAppConfig
{
    /// <summary>
    /// 当前界面语言
    /// </summary>
    public static LanguageType AppCurrentLanguage { get; set; } = LanguageType.zh_CN;
}
