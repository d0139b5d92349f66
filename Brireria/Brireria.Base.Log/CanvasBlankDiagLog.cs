/*
 * Writes canvas-blank diagnostic lines through NLogHelper with a "[CanvasBlank] " prefix after the
 * module tag, and builds a short caller chain that never throws, for use inside those messages.
 */
using System.Diagnostics;

namespace Brireria.Base.Log;

/// <summary>
/// 画布空白排查日志：加载节目、切换与分辨率判断的各步，带可选的简短调用栈
/// </summary>
public static class CanvasBlankDiagLog
{
    public static void Info(LogModuleType module, string message) => NLogHelper.LogInfo(module, "[CanvasBlank] " + message);

    /// <summary>
    /// 调用方往上 frames 层的方法名，用 &lt; 连接；取不到时返回 "-"
    /// </summary>
    public static string SafeShortStack(int frames)
    {
        try
        {
            // Skipping one frame drops SafeShortStack itself, so frames=2 yields the caller and
            // its caller, e.g. "Loader.Load<Page.Open"; frames of zero gives an empty string.
            var names = new StackTrace(1, false).GetFrames()
                .Take(frames)
                .Select(f => f.GetMethod())
                .Where(m => m != null)
                .Select(m => $"{m.DeclaringType?.Name}.{m.Name}");
            return string.Join("<", names);
        }
        catch (Exception)
        {
            return "-";
        }
    }
}
