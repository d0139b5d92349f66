using System.Globalization;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Schedule.Models;

namespace Brireria.UI.Schedule.Helper;

/// <summary>
/// 节目约束的时间与 cron 重复规则：读出重复方式，展开 cron 的日、周字段
/// </summary>
public static class RepeatModeExpand
{
    private static readonly string[] DayNames = { "SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT" };

    public static void Init(RepeatMode repeatMode, Schedule2Playlist sp)
    {
        repeatMode.StartDate = ConvertDateTime(sp.ConstraintStartTime);
    }

    // 2024-06-17T00:08:00Z+08:00
    public static DateTime ConvertDateTime(string dateTimeOffsetString = "2024-06-17T00:08:00Z+08:00")
    {
        // The text must be "yyyy-MM-ddTHH:mm:ss", then a literal Z, then an offset such as
        // +08:00. The offset fixes the instant, and the result is this machine's local time.
        var styles = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
        return DateTime.ParseExact(dateTimeOffsetString, "yyyy-MM-dd'T'HH:mm:ss'Z'zzz", CultureInfo.InvariantCulture, styles).ToLocalTime();
    }

    /// <summary>
    /// 逗号分隔的值与 a-b 区间展开为数字；weekDayNames 时也认 SUN…SAT（1…7）
    /// </summary>
    public static IEnumerable<int> ExpandField(string field, bool weekDayNames)
    {
        foreach (var token in field.Split(','))
        {
            var range = token.Split('-');
            int? from = ParseValue(range[0], weekDayNames);
            int? to = range.Length == 2 ? ParseValue(range[1], weekDayNames) : from;
            if (from == null || to == null || range.Length > 2)
            {
                continue;
            }
            for (var value = from.Value; value <= to.Value; value++)
            {
                yield return value;
            }
        }
    }

    private static int? ParseValue(string value, bool weekDayNames)
    {
        if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
        {
            return number;
        }
        var index = weekDayNames ? Array.IndexOf(DayNames, value.ToUpperInvariant()) : -1;
        return index >= 0 ? index + 1 : null;
    }
}
