using System.IO;
using System.Security.Cryptography;
using System.Text;
using Brireria.Base.Uitls;
using Config;

namespace Brireria.Base.Utils.Helper;

/// <summary>
/// AI 生成的图片与媒体的本地位置：按下载地址定名，同一地址只下载一次。
/// 图片先下到临时名，下完后改名为最终文件（FinalizeAiImageDownload）。
/// </summary>
public static class DownloadHelper
{
    public static string? TryGetExistingAiImagePath(string sourceUrl)
    {
        var path = GetAiImagePath(sourceUrl);
        return FileHelper.IsExistFile(path) ? path : null;
    }

    /// <summary>
    /// 媒体（视频等）的下载位置：AiDownload/类型/地址摘要+扩展名；fileName 不为空时用它作文件名
    /// </summary>
    public static string GetAiMediaDownloadPath(string type, string sourceUrl, string? fileName)
    {
        var folder = Path.Combine(CommonFolderHelper.AiDownloadFolder, string.IsNullOrWhiteSpace(type) ? "media" : type.ToLowerInvariant());
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, string.IsNullOrWhiteSpace(fileName) ? UrlKey(sourceUrl) + UrlExtension(sourceUrl, ".mp4") : fileName);
    }

    /// <summary>
    /// 图片下载中的临时位置
    /// </summary>
    public static string GetStableCacheDownloadPath(string sourceUrl) => GetAiImagePath(sourceUrl) + ".download";

    /// <summary>
    /// 把下完的图片移到最终位置并返回它
    /// </summary>
    public static string FinalizeAiImageDownload(string sourceUrl, string downloadedPath)
    {
        var finalPath = GetAiImagePath(sourceUrl);
        if (!string.Equals(Path.GetFullPath(downloadedPath), Path.GetFullPath(finalPath), StringComparison.OrdinalIgnoreCase))
        {
            File.Move(downloadedPath, finalPath, true);
        }
        return finalPath;
    }

    private static string GetAiImagePath(string sourceUrl)
    {
        var folder = Path.Combine(CommonFolderHelper.AiDownloadFolder, "image");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, UrlKey(sourceUrl) + UrlExtension(sourceUrl, ".png"));
    }

    private static string UrlKey(string sourceUrl) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(sourceUrl ?? string.Empty))).ToLowerInvariant();

    private static string UrlExtension(string sourceUrl, string fallback)
    {
        var ext = Uri.TryCreate(sourceUrl, UriKind.Absolute, out var uri) ? Path.GetExtension(uri.AbsolutePath) : Path.GetExtension(sourceUrl ?? string.Empty);
        return string.IsNullOrEmpty(ext) ? fallback : ext;
    }
}
