/*
 * Keeps the in-process font registry and finds font files by family name. LoadSystemFonts and
 * AddFontToSystem both append to DefaultFontInfoList and skip names already present, so the first
 * registration of a name wins. GetFontPath searches the system and per-user Windows font folders
 * for a file named after the family. GetFontPathV2 prefers the registered path while that file
 * still exists. The list has no locking of its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;

namespace Brireria.Core.Program.Helper;

/// <summary>
/// 字体文件管理：界面层登记的字体（名字、文件、WPF 字体），以及按名字找字体文件
/// </summary>
public class CustomFontManager
{
    /// <summary>
    /// Within each folder, .ttf is tried before .otf, and .otf before .ttc.
    /// </summary>
    private static readonly string[] FontExtensions = { ".ttf", ".otf", ".ttc" };

    public static CustomFontManager Instance { get; } = new CustomFontManager();

    /// <summary>
    /// 界面层登记的字体（系统字体与导入的字体）
    /// </summary>
    public List<TerminalFontInfo> DefaultFontInfoList { get; } = new List<TerminalFontInfo>();

    /// <summary>
    /// 表格等不认识的字体改用的默认字体
    /// </summary>
    public const string DefaultFontName = "Microsoft YaHei";

    /// <summary>
    /// 可用的全部字体（即登记的字体）
    /// </summary>
    public List<TerminalFontInfo> AllFontList => DefaultFontInfoList;

    /// <summary>
    /// 启动时登记系统字体（字体文件按名字找，找不到时为 null）
    /// </summary>
    public void LoadSystemFonts()
    {
        // Families are added in order of their Source name. The duplicate check means a second
        // call adds nothing new.
        foreach (var family in Fonts.SystemFontFamilies.OrderBy(f => f.Source))
        {
            if (!TryGetRegisteredFont(family.Source, out _))
            {
                // FontPath stays null when no file named after the family is found.
                DefaultFontInfoList.Add(new TerminalFontInfo { FontFamilyName = family.Source, FontPath = GetFontPath(family.Source), FontFamily = family });
            }
        }
    }

    /// <summary>
    /// 导入的字体文件（集合须一直留着，字体才可用）
    /// </summary>
    private static readonly List<IDisposable> ImportedFonts = new List<IDisposable>();

    /// <summary>
    /// 导入字体文件并登记（发布时按名字找到文件）；文件不是可用的字体时为 null
    /// </summary>
    public static System.Drawing.FontFamily AddFontToSystem(string fontPath)
    {
        try
        {
            var collection = new System.Drawing.Text.PrivateFontCollection();
            collection.AddFontFile(fontPath);
            // Only the file's first family is registered, even when the file holds several
            // families.
            var family = collection.Families.FirstOrDefault();
            if (family == null)
            {
                return null;
            }
            // The collection is kept for the life of the process only when the file yields a
            // family.
            ImportedFonts.Add(collection);
            // When the name is already registered, for example as a system font, the imported path
            // is not recorded, but the family is still returned.
            if (!Instance.TryGetRegisteredFont(family.Name, out _))
            {
                Instance.DefaultFontInfoList.Add(new TerminalFontInfo { FontFamilyName = family.Name, FontPath = fontPath });
            }
            return family;
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing or unreadable file, is logged and returns null.
            Brireria.Base.Log.NLogHelper.LogError($"AddFontToSystem {fontPath} failed: {ex.Message}");
            return null;
        }
    }

    public bool TryGetRegisteredFont(string fontName, out TerminalFontInfo fontInfo)
    {
        // The name must match exactly, including case, and the first match wins.
        fontInfo = DefaultFontInfoList.FirstOrDefault(x => x.FontFamilyName == fontName);
        return fontInfo != null;
    }

    /// <summary>
    /// 按名字在系统字体目录与用户字体目录里找文件名相同的字体文件，找不到时为 null
    /// </summary>
    public string GetFontPath(string fontFamily)
    {
        string name = ProtocolFontNameMapper.ToProtocolName(fontFamily);
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        // The system font folder is searched before the per-user folder.
        string[] folders =
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts"),
        };
        // Only a file whose name equals the family name matches, so "Arial" finds Fonts\Arial.ttf
        // but not a file with any other name.
        return folders.Where(f => !string.IsNullOrEmpty(f))
            .SelectMany(f => FontExtensions.Select(ext => Path.Combine(f, name + ext)))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// 先取登记的字体文件，再按名字找
    /// </summary>
    public string GetFontPathV2(string fontFamily)
    {
        // A registered entry whose path is null, or whose file no longer exists, falls back to the
        // name search.
        return TryGetRegisteredFont(fontFamily, out var fontInfo) && File.Exists(fontInfo.FontPath)
            ? fontInfo.FontPath
            : GetFontPath(fontFamily);
    }
}

/// <summary>
/// 一个已登记的字体
/// </summary>
public class TerminalFontInfo
{
    public string FontFamilyName { get; set; }

    public string FontPath { get; set; }

    /// <summary>
    /// Set only by LoadSystemFonts. Entries added by AddFontToSystem or RichTextContentHelper leave
    /// it null.
    /// </summary>
    public FontFamily FontFamily { get; set; }
}
