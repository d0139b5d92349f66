using System;
using System.Linq;

namespace Brireria.Core.Program.Helper;

/// <summary>
/// 字体名在 WPF 与发布协议之间的换算。WPF 按文件构造的字体文本形如 "file:///C:/Fonts/#字体名"，
/// 协议里只写字体名。
/// </summary>
public static class ProtocolFontNameMapper
{
    /// <summary>
    /// 协议用的字体名：去掉位置前缀后的第一个字体
    /// </summary>
    public static string ToProtocolName(string fontFamilyText)
    {
        return RestoreProtocolText(fontFamilyText).Split(',')[0].Trim();
    }

    /// <summary>
    /// 把 WPF 字体文本还原为协议文本：每个字体去掉位置前缀，以 ", " 连接
    /// </summary>
    public static string RestoreProtocolText(string fontFamilyText)
    {
        if (string.IsNullOrWhiteSpace(fontFamilyText))
        {
            return string.Empty;
        }
        return string.Join(", ", fontFamilyText.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(name => name.Substring(name.LastIndexOf('#') + 1).Trim())
            .Where(name => name.Length > 0));
    }
}
