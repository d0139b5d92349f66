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

public static class LanguageTypeExtension
{
    /// <summary>
    /// 语言所属地区，如 zh_CN 为 CN
    /// </summary>
    public static string GetRegion(this LanguageType language)
    {
        var name = language.ToString();
        return name.Substring(name.IndexOf('_') + 1);
    }
}
