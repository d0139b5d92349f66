namespace Config;

/// <summary>
/// 界面语言，枚举名即语言代码
/// </summary>
public enum LanguageType
{
    zh_CN,
    zh_TW,
    en,
}
