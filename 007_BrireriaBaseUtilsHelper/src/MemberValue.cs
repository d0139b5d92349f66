using System.Collections.ObjectModel;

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

    private static ObservableCollection<MemberValue> Styles(params string[] regulars) =>
        new ObservableCollection<MemberValue>(regulars.Select(r => new MemberValue { Member = r.Replace("$", ""), Svalue = r }));
}
