/*
 * Finds the bundled watermark image and builds canvas layouts that place it at its native size in
 * one of four corners. CreateOverlayLayout relies on GetWatermarkIconPath for the image.
 * CloneLayout copies a layout's screen size and geometry into a new instance.
 */
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Config;
using System.IO;

namespace Brireria.Core.Program.Watermark;

/// <summary>
/// AI 水印置顶图片窗口：随程序发布的水印图片与它在画布上的位置
/// </summary>
public static class AiWatermarkImageGenerator
{
    /// <summary>
    /// 随程序发布的水印图片路径，文件不存在时为 null
    /// </summary>
    public static string GetWatermarkIconPath()
    {
        string path = CommonFolderHelper.GetStartupPath("AiWatermark.png", "Images");
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// 水印窗口的像素布局：图片原尺寸放在画布的一角（position 0 左上，1 右上，2 左下，3 右下）。
    /// 读不出图片尺寸或画布放不下时为 null。
    /// </summary>
    public static Layout CreateOverlayLayout(int canvasWidth, int canvasHeight, int position)
    {
        var (width, height) = ImageHelper.GetIntResolution(GetWatermarkIconPath());
        // A non-positive size or an image larger than the canvas in either direction yields null.
        if (width <= 0 || height <= 0 || width > canvasWidth || height > canvasHeight)
        {
            return null;
        }
        // Positions 1 and 3 align right, and 2 and 3 align bottom; any other value, including
        // out-of-range ones, gives top-left. For example, a 200×80 image on a 1920×1080 canvas at
        // position 3 sits at (1720, 1000).
        int x = position is 1 or 3 ? canvasWidth - width : 0;
        int y = position is 2 or 3 ? canvasHeight - height : 0;
        var layout = new Layout { screenWidth = canvasWidth, screenHeight = canvasHeight };
        layout.Setxyzwh(x.ToString(), y.ToString(), width.ToString(), height.ToString());
        return layout;
    }

    public static Layout CloneLayout(Layout layout)
    {
        var clone = new Layout { screenWidth = layout.screenWidth, screenHeight = layout.screenHeight };
        clone.Setxyzwh(layout.x, layout.y, layout.width, layout.height);
        return clone;
    }
}
