namespace Config;

/// <summary>
/// 界面语言，名称为 语言_地区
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
