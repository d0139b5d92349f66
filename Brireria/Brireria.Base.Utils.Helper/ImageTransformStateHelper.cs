namespace Brireria.Base.Utils.Helper;

/// <summary>
/// 旋转、翻转后的媒体缓存文件名
/// </summary>
public static class ImageTransformStateHelper
{
    /// <summary>
    /// 旋转后视频的文件名：源文件 md5、角度与扩展名（含点），如 abc_r90.mp4
    /// </summary>
    public static string BuildVideoRotateFileName(string md5, int angle, string postfix)
    {
        return $"{md5}_r{angle}{postfix}";
    }
}
