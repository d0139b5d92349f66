using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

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
}
