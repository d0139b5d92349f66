using System;
using System.Globalization;

namespace Brireria.Base.Utils.Helper;

/// <summary>
/// 协议里的时间字符串，格式 yyyy-MM-ddTHH:mm:ssZ+08:00（本地时间，Z 后为本地的 UTC 偏移）
/// </summary>
public static class DateTimeHelper
{
    private const string Format = "yyyy-MM-dd'T'HH:mm:ss'Z'zzz";

    public static string GetDateTime(DateTime dateTime)
    {
        return dateTime.ToString(Format, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 由本地日期 yyyy-MM-dd 与时刻 HH:mm:ss 组成
    /// </summary>
    public static string GetDateTime(string date, string time)
    {
        return GetDateTime(DateTime.ParseExact(date + " " + time, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// 解析为本地时间
    /// </summary>
    public static DateTime GetTimeFromString(string dateTime)
    {
        return DateTime.ParseExact(dateTime, Format, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal).ToLocalTime();
    }

    /// <summary>
    /// 本机时区的 IANA 名（如 Asia/Shanghai），查不到对应名时为系统时区 Id
    /// </summary>
    public static string GetCurrentIanaTimeZoneId()
    {
        var local = TimeZoneInfo.Local;
        if (local.HasIanaId)
            return local.Id;
        return TimeZoneInfo.TryConvertWindowsIdToIanaId(local.Id, out var ianaId) ? ianaId : local.Id;
    }
}
