/*
 * Uses the original picture when it exists on disk; otherwise it returns the thumbnail path
 * without checking it.
 */
using Brireria.Base.Uitls;

namespace Brireria.UI.Program.Helper;

/// <summary>
/// 画布上图片控件显示哪个文件
/// </summary>
public static class MediaPreviewSourceHelper
{
    /// <summary>
    /// 原图在时用原图，否则用缩略图
    /// </summary>
    public static string ResolvePicturePreviewSource(string filePath, string thumbnailPath)
    {
        return FileHelper.IsExistFile(filePath) ? filePath : thumbnailPath;
    }
}
