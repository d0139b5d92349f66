using System.Collections.ObjectModel;
using Brireria.Core.Program.Models.JsonModel;

namespace Brireria.Base.Utils.Helper;

/// <summary>
/// 下拉框的一项：显示文字 Member，取值 Svalue（字符串）或 Mvalue（数值）
/// </summary>
public class MemberValue
{
    public string Member { get; set; } = string.Empty;

    public string Svalue { get; set; } = string.Empty;

    public int Mvalue { get; set; }

    /// <summary>
    /// 显示文字的资源键
    /// </summary>
    public string ResourceKey { get; set; } = string.Empty;

    /// <summary>
    /// 边框样式的图片（花纹边框为图片文件）
    /// </summary>
    public string ImagePath { get; set; } = string.Empty;

    /// <summary>
    /// 花纹边框的宽度（像素）
    /// </summary>
    public int PatternBorderWidth { get; set; }

    /// <summary>
    /// 入场动画种类数（类型 0 到 6）
    /// </summary>
    private const int AnimationTypeCount = 7;

    /// <summary>
    /// 翻页的入场动画：Mvalue 为动画类型（1 为直接显示），文字取资源 AnimationType{类型}
    /// </summary>
    public List<MemberValue> GetAnimationTypeList() => Enumerable.Range(0, AnimationTypeCount)
        .Select(i => new MemberValue { Mvalue = i, ResourceKey = $"AnimationType{i}", Member = ResourceDictionaryManager.GetResource($"AnimationType{i}") })
        .ToList();

    /// <summary>
    /// 窗口边框类型：0 无边框，1 静态，2 动态（花纹）
    /// </summary>
    public static ObservableCollection<MemberValue> GetBorderType() => Localized(
        new MemberValue { ResourceKey = "Program_BorderNone", Mvalue = 0 },
        new MemberValue { ResourceKey = "Program_BorderStatic", Mvalue = 1 },
        new MemberValue { ResourceKey = "Program_BorderDynamic", Mvalue = 2 });

    /// <summary>
    /// 静态边框样式 1-5（预览渲染器的内置线框）
    /// </summary>
    public static ObservableCollection<MemberValue> GetColorBorderStyles() => Localized(
        Enumerable.Range(1, 5).Select(style => new MemberValue { ResourceKey = $"Program_BorderStyle{style}", Mvalue = style }).ToArray());

    /// <summary>
    /// 花纹边框：随程序发布的边框图片，样式号大于 5
    /// </summary>
    public static ObservableCollection<MemberValue> PatternBorderStyles => new ObservableCollection<MemberValue>(
        PatternBorderCatalog.All.Select(meta => new MemberValue
        {
            Member = meta.Mvalue.ToString(),
            Mvalue = meta.Mvalue,
            ImagePath = meta.ImagePath,
            PatternBorderWidth = meta.BorderWidth,
        }));

    /// <summary>
    /// 切换语言后按资源键刷新文字
    /// </summary>
    public static void UpdateMember(List<MemberValue> list)
    {
        foreach (var item in list)
        {
            item.Member = item.ResourceKey.GetResource();
        }
    }

    /// <summary>
    /// 切换语言后刷新静态边框样式的文字
    /// </summary>
    public static void UpdateColorBorderStyles(List<MemberValue> list) => UpdateMember(list);

    private static ObservableCollection<MemberValue> Localized(params MemberValue[] items)
    {
        UpdateMember(items.ToList());
        return new ObservableCollection<MemberValue>(items);
    }

    /// <summary>
    /// 时区：显示为 "名称 (UTC+08:00)"，取值为 IANA 时区名（如 Asia/Shanghai）
    /// </summary>
    public static ObservableCollection<MemberValue> GetTimeZone()
    {
        var list = new ObservableCollection<MemberValue>();
        foreach (var zone in TimeZoneInfo.GetSystemTimeZones().OrderBy(z => z.BaseUtcOffset).ThenBy(z => z.Id))
        {
            string id = zone.HasIanaId || !TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var ianaId) ? zone.Id : ianaId;
            var offset = zone.BaseUtcOffset;
            list.Add(new MemberValue
            {
                Member = $"{id} (UTC{(offset < TimeSpan.Zero ? "-" : "+")}{offset:hh\\:mm})",
                Svalue = id,
            });
        }

        return list;
    }

    /// <summary>
    /// 时钟语言：取值为语言代码（ZH 简体、TW 繁体、EN 英文）
    /// </summary>
    public static ObservableCollection<MemberValue> GetClockLanguage() => new ObservableCollection<MemberValue>
    {
        new MemberValue { Member = "简体中文", Svalue = "ZH" },
        new MemberValue { Member = "繁體中文", Svalue = "TW" },
        new MemberValue { Member = "English", Svalue = "EN" },
    };

    /// <summary>
    /// 时间格式（时:分:秒）
    /// </summary>
    public static ObservableCollection<MemberValue> GetTimeStyle() => Styles("$HH:$mm:$ss");

    /// <summary>
    /// 日期格式，年月日以 separator 分隔
    /// </summary>
    public static ObservableCollection<MemberValue> GetDateStyle(string separator) =>
        Styles($"$yyyy{separator}$MM{separator}$dd", $"$MM{separator}$dd{separator}$yyyy", $"$dd{separator}$MM{separator}$yyyy");

    /// <summary>
    /// 中文日期格式：年月日后缀，或以 separator 分隔
    /// </summary>
    public static ObservableCollection<MemberValue> GetZHDateStyle(string separator) =>
        Styles("$yyyy年$MM月$dd日", $"$yyyy{separator}$MM{separator}$dd");

    /// <summary>
    /// 滚动方向：取值为 MoveType 的成员名；withStatic 时首项为静态
    /// </summary>
    public List<MemberValue> GetScrollType10(bool withStatic) =>
        (withStatic ? new[] { "Static" } : Array.Empty<string>()).Concat(new[] { "MARQUEE_LEFT", "MARQUEE_RIGHT" })
        .Select(type => new MemberValue { Svalue = type, ResourceKey = $"ScrollType_{type}", Member = ResourceDictionaryManager.GetResource($"ScrollType_{type}") })
        .ToList();

    private static ObservableCollection<MemberValue> Styles(params string[] regulars) =>
        new ObservableCollection<MemberValue>(regulars.Select(r => new MemberValue { Member = r.Replace("$", ""), Svalue = r }));
}
