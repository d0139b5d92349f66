/*
 * String utilities: padding dotted IP addresses to four segments, comparing major.minor.patch
 * versions, reshaping device system version strings into dotted numbers, and lowering a first
 * character. On empty input the text methods return their input and the version comparison returns
 * false, rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Brireria.Base.Log;

namespace Brireria.Base.Utils.Helper;

/// <summary>
/// 字符串帮助类
/// </summary>
public static class StringHelper
{

    /// <summary>
    /// 处理IP地址，将空的段补为0，并补足4段
    /// </summary>
    /// <param name="ipAddress">原始IP地址</param>
    /// <returns>处理后的IP地址</returns>
    public static string FixIPAddressEmptySegments(string ipAddress)
    {
        if (string.IsNullOrWhiteSpace(ipAddress))
            return ipAddress;

        // 使用 '.' 字符分割地址
        string[] segments = ipAddress.Split('.');
        var validSegments = new List<string>();

        // 处理空的段
        foreach (var segment in segments)
        {
            string validSegment = segment.Trim();
            // 空段用0代替
            if (string.IsNullOrEmpty(validSegment))
            {
                validSegments.Add("0");
                continue;
            }
            else
            {
                validSegments.Add(validSegment);
            }
          
        }
        while (validSegments.Count < 4)
        {
            validSegments.Add("0");
        }

        // 重新组合有效的段
        return string.Join(".", validSegments);
    }

    /// <summary>
    /// 检查 version1 是否高于 version2
    /// </summary>
    /// <param name="version1"></param>
    /// <param name="version2"></param>
    /// <returns>true表示version1高于version2，false表示version1不高于version</returns>
    public static bool IsVersionGreater(this string version1, string version2)
    {
        if (string.IsNullOrEmpty(version1) || string.IsNullOrEmpty(version2))
        {
            NLogHelper.LogError($"Invalid version version1={version1} version2={version2}");
            return false;
        }

        // 分割版本号字符串为 major, minor, patch 部分
        string[] version1Parts = version1.Split('.');
        // Fewer than three parts, such as "1.2", is treated as invalid and returns false.
        string[] version2Parts = version2.Split('.');

        // 检查是否符合 major.minor.patch 格式
        if (version1Parts.Length < 3 || version2Parts.Length < 3)
        {
            NLogHelper.LogError($"Invalid version version1={version1} version2={version2}");
            return false;
        }

        // 将版本号部分转换为整数
        for (var i = 0; i < 3; i++)
        {
            if (!int.TryParse(version1Parts[i], out var v1) || !int.TryParse(version2Parts[i], out var v2))
            {
                NLogHelper.LogError($"Invalid version version1={version1} version2={version2}");
                return false;
            }

            if (v1 > v2)
                return true;
            if (v1 < v2)
                return false;
        }

        // 如果所有部分都相等，返回 false
        return false;
    }
    
    /// <summary>
    /// Only strings containing "CN" are reshaped; others, and any failure, come back unchanged. For
    /// example, "010009V010003A308P02CN1022241020140101000000000000" takes "010003A308P02" after
    /// the last 'V', pairs it as 01,00,03,A3,08,P0,2 and drops non-numeric pairs, giving
    /// "1.0.3.8.2". The first four characters after CN are then appended, giving "1.0.3.8.2.1022".
    /// </summary>
    public static string FormatSystemVersion(string systemVersion)
    {
        if (string.IsNullOrEmpty(systemVersion))
            return systemVersion;
            
        // 检查是否为CN格式的版本号
        if (!systemVersion.Contains("CN"))
            return systemVersion;
            
        try
        {
            // 分离CN前后的版本号
            var parts = systemVersion.Split(new[] { "CN" }, StringSplitOptions.None);
            var cnVersion = parts[0]; // CN前的版本号，如 "010009V010003A308P02"
            var ctmVersion = parts.Length > 1 ? parts[1] : string.Empty; // CN后的版本号，如 "1022241020140101000000000000"
            
            // 提取V后面的数字部分
            var vParts = cnVersion.Split('V');
            var numericPart = vParts.LastOrDefault() ?? string.Empty; // 获取V后面的部分
            
            // 从CN后的版本号中取前4位
            var ctmPrefix = ctmVersion.Length >= 4 ? ctmVersion.Substring(0, 4) : ctmVersion;
            
            // 构建最终版本号：CN前的数字部分 + CN后前4位
            var result = FormatVersionSegment(numericPart) + '.' + ctmPrefix;

            // When "CTM" appears, the text after its last occurrence is paired the same way and
            // appended after ".CTM"; a trailing "CTM0102" adds ".CTM1.2".
            if (systemVersion.Contains("CTM"))
            {
                var cnLastPart = FormatVersionSegment(systemVersion.Split(new[] { "CTM" }, StringSplitOptions.None)
                    .LastOrDefault() ?? string.Empty);
                if (!string.IsNullOrEmpty(cnLastPart))
                {
                    result += ".CTM" + cnLastPart.TrimEnd('.');
                }
            }

            return result;
        }
        catch (Exception)
        {
            // 如果格式化失败，返回原始版本号
            return systemVersion;
        }
    }

    /// <summary>
    /// Cuts the text into two-character chunks from the left, with an odd last character as its own
    /// chunk, and keeps only chunks that parse as integers. The values are joined with dots, so
    /// leading zeros vanish: "0A05" gives "5".
    /// </summary>
    private static string FormatVersionSegment(string version)
    {
        if (string.IsNullOrEmpty(version))
            return string.Empty;
        
        var sb = new StringBuilder();
        for (int i = 0; i < version.Length; i += 2)
        {
            var endIndex = Math.Min(i + 2, version.Length);
            if (int.TryParse(version.Substring(i, endIndex - i), out var num))
            {
                sb.Append($"{num}.");
            }
        }
        return sb.ToString().TrimEnd('.');
    }

    public static string FirstCharToLower(this string input)
    {
        if (string.IsNullOrEmpty(input))
            return input;
        // Only the first character is lowered, using the current culture's rules; the rest is kept
        // as is.
        return char.ToLower(input[0]) + input.Substring(1);
    }
}
