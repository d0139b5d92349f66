namespace Config;

/// <summary>
/// 界面语言，枚举名即语言代码（随程序发的字符串只有简体中文一份）
/// </summary>
public enum LanguageType
{
    zh_CN,
    zh_TW,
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
