using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using StbImageSharp;

namespace Brireria.Base.Utils.Helper;

/// <summary>
/// 图片帮助类
/// </summary>
public static class ImageHelper
{
    /// <summary>
    /// 把图片缩放到 width x height（为 0 时保持原尺寸），按输出文件的扩展名（jpg/jpeg 或 png）保存
    /// </summary>
    public static void ResizeImage(string sourceFilePath, string outputFilePath, int width = 0, int height = 0)
    {
        using var source = Image.FromFile(sourceFilePath);
        width = width > 0 ? width : source.Width;
        height = height > 0 ? height : source.Height;
        using var resized = new Bitmap(width, height);
        using (var graphics = Graphics.FromImage(resized))
        {
            // JPEG 没有透明通道，先铺白底
            graphics.Clear(Color.White);
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(source, 0, 0, width, height);
        }

        var extension = Path.GetExtension(outputFilePath).ToLowerInvariant();
        resized.Save(outputFilePath, extension is ".jpg" or ".jpeg" ? ImageFormat.Jpeg : ImageFormat.Png);
    }

    /// <summary>
    /// 发布时图片的最大宽高，超过时按比例缩到其内
    /// </summary>
    private const int MaxPicWidth = 3840;
    private const int MaxPicHeight = 2160;

    /// <summary>
    /// 图片的宽高（像素），读不出时为 (0, 0)
    /// </summary>
    public static (int width, int height) GetIntResolution(string filePath)
    {
        try
        {
            using var stream = File.OpenRead(filePath);
            var info = ImageInfo.FromStream(stream);
            return info == null ? (0, 0) : (info.Value.Width, info.Value.Height);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return (0, 0);
        }
    }

    /// <summary>
    /// 发布时图片要缩放到的尺寸：超过 3840x2160 的按比例缩到其内，否则（或读不出尺寸时）为 Size.Empty
    /// </summary>
    public static Size GetTargetPicSize(string filePath)
    {
        var (width, height) = GetIntResolution(filePath);
        if (width <= 0 || height <= 0 || (width <= MaxPicWidth && height <= MaxPicHeight))
        {
            return Size.Empty;
        }

        double scale = Math.Min((double)MaxPicWidth / width, (double)MaxPicHeight / height);
        return new Size(Math.Max(1, (int)(width * scale)), Math.Max(1, (int)(height * scale)));
    }
}
