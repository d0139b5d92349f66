/*
 * Rescales the combined preprocessing bar so that a display showing only transcoding gets its own
 * 0–100 value.
 */
using System;
using Brireria.Core.Program.Overspec;

namespace Brireria.Core.Program.Publish;

/// <summary>
/// 预处理合并条进度换算到其它进度条
/// </summary>
public static class PublishPreprocessProgressMapper
{
    /// <summary>
    /// U 盘播放导出只显示转码：合并条的转码段 [25,100] 换回转码内部进度 0–100，旋转阶段为 0
    /// </summary>
    public static int ToUdishTranscodingInternal(PublishPreprocessProgress progress)
    {
        // The span is the width of the transcode segment. With a start of 25 it is 75, so a
        // unified 62.5 maps to (62.5 − 25) / 75 × 100 = 50. Any rotation-phase value below the
        // start clamps to 0.
        double span = 100d - PublishMediaProgress.TranscodeUnifiedStart;
        return (int)Math.Clamp((progress.UnifiedProgress - PublishMediaProgress.TranscodeUnifiedStart) / span * 100d, 0d, 100d);
    }
}
