/*
 * Formats a system time zone's current UTC offset as the prefix, a sign, then hh:mm.
 */
using System;

namespace Brireria.Base.Utils.Helper;

/// <summary>
/// 时区帮助类
/// </summary>
public static class TimeZoneTool
{
    /// <summary>
    /// 时区当前的 UTC 偏移（含夏令时），如 GMT+08:00；时区 ID 为空或找不到时返回 defaultValue
    /// </summary>
    public static string GetOffset(string timeZoneId, string prefix, string defaultValue)
    {
        if (string.IsNullOrWhiteSpace(timeZoneId) || !TimeZoneInfo.TryFindSystemTimeZoneById(timeZoneId, out TimeZoneInfo timeZone))
        {
            return defaultValue;
        }
        TimeSpan offset = timeZone.GetUtcOffset(DateTime.UtcNow);
        // hh:mm drops the sign, so it is added separately: -05:30 with prefix GMT gives GMT-05:30,
        // and zero gives GMT+00:00.
        return $"{prefix}{(offset < TimeSpan.Zero ? "-" : "+")}{offset:hh\\:mm}";
    }
}
