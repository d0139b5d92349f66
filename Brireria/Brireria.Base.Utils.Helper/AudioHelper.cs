using System.IO;
using Brireria.Base.Log;

namespace Brireria.Base.Utils.Helper;

/// <summary>
/// 音频文件的时长（TagLibSharp 读文件头与帧）
/// </summary>
public class AudioHelper
{
    /// <summary>
    /// MP3 的时长；读不出时为 0
    /// </summary>
    public TimeSpan GetMP3DurationByffmpeg(string filePath)
    {
        try
        {
            using var file = TagLib.File.Create(filePath);
            return file.Properties?.Duration ?? TimeSpan.Zero;
        }
        catch (Exception ex) when (ex is TagLib.CorruptFileException or TagLib.UnsupportedFormatException or IOException or UnauthorizedAccessException)
        {
            NLogHelper.LogWarn($"读取音频时长失败 {filePath}: {ex.Message}");
            return TimeSpan.Zero;
        }
    }
}

public static class TimeSpanMillisecondExtensions
{
    /// <summary>
    /// 整毫秒数
    /// </summary>
    public static int ConverteToMillSecond(this TimeSpan duration) => (int)Math.Round(duration.TotalMilliseconds);
}
