using System.Globalization;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Schedule.Models;

namespace Brireria.UI.Schedule.Helper;

/// <summary>
/// 节目约束的时间与 cron 重复规则：读出重复方式，算出约束在显示的一周里落在哪几天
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

    public static List<string> AnalysisCron(Schedule2Playlist sp, List<DateTime> weekdays)
    {
        // Reads a seven-field, space-separated expression. Fields 3, 4 and 5 are day of month,
        // month and day of week. It returns the weekday numbers (1 = Sunday) on which the
        // entry shows in the displayed week. An empty expression yields an empty list. A wrong
        // field count, or a one-off entry outside the week, yields null. Callers skip both.
        var cron = sp.ConstraintCron;
        if (string.IsNullOrEmpty(cron))
        {
            return new List<string> { };
        }

        string[] parts = cron.Split(' ');
        if (parts.Length != 7)
        {
            return null;
        }

        string dayOfMonth = parts[3];

        string month = parts[4];

        string dayOfWeek = parts[5];

        #region 月
        if (dayOfMonth == "*" && month == "*" && dayOfWeek == "*")
        {
            return new List<string>(){"1", "2", "3", "4", "5", "6", "7"};
        }
        #endregion

        #region 周
        // A day-of-week list is used only when the month is "*". Its values, ranges ("2-6")
        // and day names ("MON,WED") become the weekday numbers "1" to "7".
        if (dayOfMonth == "*" || dayOfMonth == "?")
        {
            if (month == "*" && dayOfWeek != "*")
            {
                return ExpandField(dayOfWeek, true).Select(x => x.ToString()).ToList();
            }
        }
        #endregion

        #region 日
        // Day-of-month lists apply only when the month is "*" and the day of week is "*" or
        // "?".
        if(dayOfMonth != "*")
        {
            if (month == "*")
            {
                if (dayOfWeek == "*" || dayOfWeek == "?")
                {
                    return AnalysisMonth(dayOfMonth, weekdays);
                }
            }
        }
        #endregion

        // 不重复排期，需要识别当前周固定日期
        var current = ConvertDateTime(sp.ConstraintStartTime);
        // Anything else, including a concrete month, is treated as a one-off. It shows on the
        // start date's weekday only when that date lies between WeekDays[0] and WeekDays[6].
        if (current.Date >= weekdays[0].Date && current.Date <= weekdays[6].Date)
        {
            return new List<string>() { ((int)ConvertDateTime(sp.ConstraintStartTime).DayOfWeek + 1).ToString()};
        }

        // 当前周无排期
        return null;
    }

    /// <summary>
    /// 1-28 日期可用
    /// </summary>
    /// <param name="dayOfMonth"></param>
    /// <returns></returns>
    private static List<string> AnalysisMonth(string dayOfMonth, List<DateTime> weekDays)
    {
        // Maps day-of-month numbers to weekday numbers for the displayed week: if the 15th is
        // a Wednesday, "15" becomes "4", and so does "05" for the 5th. Days not in this week
        // are dropped.
        var dates = ExpandField(dayOfMonth, false).ToList();

        return weekDays.Where(weekDay => dates.Contains(weekDay.Day)).Select(weekDay => ((int)weekDay.DayOfWeek + 1).ToString()).ToList();
    }

    /// <summary>
    /// 逗号分隔的值与 a-b 区间展开为数字；weekDayNames 时也认 SUN…SAT（1…7）
    /// </summary>
    private static IEnumerable<int> ExpandField(string field, bool weekDayNames)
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
