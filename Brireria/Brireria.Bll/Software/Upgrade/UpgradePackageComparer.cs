/*
 * Decides whether the upgrade package offered by the host matches the one the device reports. Both
 * URLs must be non-blank, the normalized versions must match ignoring case, and the download
 * locations must match. The OnlineUpgradeRequest overload wraps its version and URL in a
 * GetUpgradePackageResult and reuses the same path. URL matching first compares paths with scheme,
 * host, query and fragment removed, then falls back to comparing file names.
 */
using Brireria.Core.Device.Control.Upgrade.Online;
using Brireria.Core.Device.Model.Upgrade;
using System;
using System.IO;

namespace Brireria.Bll.Software.Upgrade
{
    /// <summary>
    /// 升级包比对工具
    /// </summary>
    /// <remarks>
    /// 版本号与下载地址都需要比较。
    /// 下位机版本号格式可能为："4.8.2.4341"，也可能为："DPlayer（4.8.2.4341）V4.8.2"，需要兼容这两种格式。
    /// </remarks>
    public static class UpgradePackageComparer
    {
        /// <summary>
        /// Split marker for system package versions: the text after the first "V" is taken as the
        /// version.
        /// </summary>
        private const string VersionSuffix = "V";

        /// <summary>
        /// 判断主机与下位机提供的升级包是否是同一版本。
        /// 包含情况：【比较-相同的下载地址】、【比较-不同的下载地址】。
        /// </summary>
        public static bool IsSame(
            GetUpgradePackageResult host,
            VersionResult device,
            bool isSystemPackage)
        {
            if (string.IsNullOrWhiteSpace(host.Url) || string.IsNullOrWhiteSpace(device.Url))
            {
                return false;
            }

            string hostVersion = NormalizeVersion(host.Version, isSystemPackage);
            // A null device version is treated as empty, so it matches only a host version that
            // also normalizes to empty.
            string deviceVersion = NormalizeVersion(device.Version ?? string.Empty, isSystemPackage);
            if (!string.Equals(hostVersion, deviceVersion, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return IsSameDownloadUrl(host.Url, device.Url);
        }

        public static bool IsSame(
            OnlineUpgradeRequest host,
            VersionResult device,
            bool isSystemPackage)
        {
            return IsSame(
                new GetUpgradePackageResult { Version = host.Version, Url = host.Url },
                device,
                isSystemPackage);
        }

        /// <summary>
        /// 比较下载地址是否一致（下载地址对比文件名，例如："4.8.2_build4533_20250713.zip"）。
        /// </summary>
        private static bool IsSameDownloadUrl(string hostUrl, string deviceUrl)
        {
            string hostPath = GetComparableDownloadPath(hostUrl);
            string devicePath = GetComparableDownloadPath(deviceUrl);
            if (string.Equals(hostPath, devicePath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            string hostFileName = GetDownloadFileName(hostUrl);
            string deviceFileName = GetDownloadFileName(deviceUrl);
            // Fallback for different folders: .../a/pkg.zip and .../b/pkg.zip match by file name.
            // An empty file name, such as from a URL ending in a slash, never matches.
            return !string.IsNullOrWhiteSpace(hostFileName)
                   && string.Equals(hostFileName, deviceFileName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 获取用于下载地址比较的绝对路径（去掉协议、域名、查询参数等信息）。
        /// </summary>
        /// <returns>绝对路径</returns>
        private static string GetComparableDownloadPath(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return string.Empty;
            }

            string normalized = url.Trim();
            if (Uri.TryCreate(normalized, UriKind.Absolute, out Uri? uri))
            {
                // AbsolutePath excludes query and fragment. Trailing slashes are dropped so that
                // /x/ and /x compare equal.
                return uri.AbsolutePath.TrimEnd('/');
            }

            // Input that is not an absolute URI keeps its trimmed text, minus query and fragment.
            return StripQueryAndFragment(normalized);
        }

        /// <summary>
        /// 获取下载文件名。
        /// </summary>
        /// <param name="url">下载地址</param>
        /// <returns>文件名</returns>
        private static string GetDownloadFileName(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return string.Empty;
            }

            string normalized = StripQueryAndFragment(url.Trim());
            if (Uri.TryCreate(normalized, UriKind.Absolute, out Uri? uri))
            {
                return Path.GetFileName(uri.LocalPath);
            }

            // Backslashes become slashes so that a Windows-style path still yields its last
            // segment.
            return Path.GetFileName(normalized.Replace('\\', '/'));
        }

        /// <summary>
        /// 剥离查询字符串。
        /// </summary>
        /// <param name="url">源下载地址</param>
        /// <returns>剥离查询字符串后的下载地址</returns>
        private static string StripQueryAndFragment(string url)
        {
            // The query is cut first, then any fragment left in the remaining text.
            int queryIndex = url.IndexOf('?');
            if (queryIndex >= 0)
            {
                url = url[..queryIndex];
            }
            int fragmentIndex = url.IndexOf('#');
            if (fragmentIndex >= 0)
            {
                url = url[..fragmentIndex];
            }

            return url.Trim();
        }

        /// <summary>
        /// 规范化版本号（系统包时取 "V" 之后的部分，例如把 "DPlayer（4.8.2.4341）V4.8.2" 规范为 4.8.2）。
        /// </summary>
        private static string NormalizeVersion(string version, bool isSystemPackage)
        {
            string normalized = version.Trim();
            if (!isSystemPackage)
            {
                return normalized;
            }

            // "DPlayer（4.8.2.4341）V4.8.2" splits into "DPlayer（4.8.2.4341）" and "4.8.2" and yields
            // "4.8.2". A value with no uppercase V, such as "4.8.2.4341", is returned whole. With
            // several Vs, only the text between the first and second is kept.
            var segments = normalized.Split(VersionSuffix, StringSplitOptions.None);
            if (segments.Length < 2)
            {
                return normalized;
            }

            return segments[1].Trim();
        }
    }
}
