/*
 * Reads the screen's horizontal DPI through a desktop Graphics object, never reporting less than
 * 96, and falls back to 96 when the read throws.
 */
using Brireria.Base.Log;

namespace Brireria.Base.Utils.Helper;

/// <summary>
/// 屏幕的dpi获取工具
/// </summary>
public static class ScreenDpiHelper
{
    /// <summary>
    /// 获取 dpi
    /// </summary>
    /// <returns></returns>
    public static double GetDpi()
    {
        try
        {
            using (var graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                // A reading of 120 passes through, while 72 becomes 96.
                float dpiX = graphics.DpiX > 96 ? graphics.DpiX : 96;
                NLogHelper.LogInfo($"当前dpi为{dpiX}");
                return dpiX;
            }
        }
        catch (Exception e)
        {
            NLogHelper.LogError("dpi获取失败", e);
            return 96; // 默认返回96
        }
    }
}
