/*
 * Lists the fonts a piece of rich text uses that have a file on this machine, resolving each name
 * through CustomFontManager.GetFontPathV2.
 */
using Brireria.Core.Program.Models.JsonModel.RichText;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static Brireria.Core.Program.Helper.CustomFontManager;

namespace Brireria.Core.Program.Helper;

/// <summary>
/// 富文本内容的辅助方法
/// </summary>
public static class RichTextContentHelper
{
    /// <summary>
    /// 文字用到的、本机找得到文件的字体（每个字体一次）
    /// </summary>
    public static List<TerminalFontInfo> GetAllExistFontPath(RichTextContent content)
    {
        // Only the first family of each text attribute counts. Duplicate names are removed by
        // exact match before lookup, and names without a file on disk are dropped. Null content
        // gives an empty list.
        return (content?.TextAttributes ?? new List<Models.JsonModel.Table.TextAttribute>())
            .Select(a => a?.TextInfo?.Font?.Family?.FirstOrDefault())
            .Where(name => !string.IsNullOrEmpty(name))
            .Distinct()
            .Select(name => new TerminalFontInfo { FontFamilyName = name, FontPath = CustomFontManager.Instance.GetFontPathV2(name) })
            .Where(font => File.Exists(font.FontPath))
            .ToList();
    }
}
