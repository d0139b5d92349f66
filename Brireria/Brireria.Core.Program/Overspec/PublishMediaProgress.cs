/*
 * Merges two stage-internal progress values, rotation then transcoding, each 0–100, into one 0–100
 * bar. Rotation fills the first 25 points and transcoding the remaining 75. Phase-tagged snapshots
 * are built from the mapped values, and the waiting snapshots sit at 0 and 25 so the bar lines up
 * with the neighbouring running phase. A separate helper replaces the caller's error text with a
 * localized resource for any non-success code.
 */
using System;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Publish;

namespace Brireria.Core.Program.Overspec;

/// <summary>
/// 发布预处理统一进度条目常量与内部进度换算。
/// </summary>
internal static class PublishMediaProgress
{
    /// <summary>旋转阶段在合并条中占用的百分点数（<c>25 + 75 = 100</c>）。</summary>
    public const double RotateUnifiedSpan = 25d;

    /// <summary>转码阶段在合并条中的起始百分点。</summary>
    public const double TranscodeUnifiedStart = 25d;

    /// <summary>
    /// 将 CBB 旋转阶段内部进度（0–100）线性映射到合并条 <c>[0,25]</c>。
    /// </summary>
    public static double MapRotateInternalToUnified(double rotateInternal)
    {
        // Out-of-range input is clamped first, so 150 yields 25 and -10 yields 0.
        var r = Math.Clamp(rotateInternal, 0d, 100d);
        // Example: internal 50 gives 50/100*25 = 12.5, rounded to one decimal.
        return Math.Round(r / 100d * RotateUnifiedSpan, 1);
    }

    /// <summary>
    /// 将 MediaToolkit 转码内部进度（0–100）线性映射到合并条 <c>[25,100]</c>。
    /// </summary>
    public static double MapTranscodeInternalToUnified(double transcodeInternal)
    {
        var t = Math.Clamp(transcodeInternal, 0d, 100d);
        // 75 must equal 100 minus TranscodeUnifiedStart so that internal 100 lands exactly on 100.
        var span = 75d;
        // Example: internal 40 gives 25 + 0.4*75 = 55.
        return Math.Round(TranscodeUnifiedStart + t / 100d * span, 1);
    }

    /// <summary>合并条进度快照：等待旋转。</summary>
    public static PublishPreprocessProgress WaitingRotate() =>
        new(PublishPreprocessPhase.WaitingRotate, 0);

    /// <summary>合并条进度快照：旋转已完成、等待转码。</summary>
    public static PublishPreprocessProgress WaitingTranscode() =>
        new(PublishPreprocessPhase.WaitingTranscode, TranscodeUnifiedStart);

    /// <summary>
    /// 旋转中合并条：<see cref="PublishPreprocessPhase.Rotating"/> +
    /// 映射后的 0–25 百分比。
    /// </summary>
    public static PublishPreprocessProgress Rotating(double rotateInternal) =>
        new(
            PublishPreprocessPhase.Rotating,
            MapRotateInternalToUnified(rotateInternal));

    /// <summary>
    /// 转码中合并条：<see cref="PublishPreprocessPhase.Transcoding"/> +
    /// 映射后的 25–100 百分比。
    /// </summary>
    public static PublishPreprocessProgress Transcoding(double transcodeInternal) =>
        new(
            PublishPreprocessPhase.Transcoding,
            MapTranscodeInternalToUnified(transcodeInternal));

    /// <summary>
    /// 发布预处理失败时，将 CBB 返回码映射为用户可读文案。内部消息不对外透传。
    /// </summary>
    public static void MapPublishMediaError(OverspecManager.OverSpecCode code, ref string errorMsg)
    {
        switch (code)
        {
            case OverspecManager.OverSpecCode.Success:
                // Success leaves errorMsg exactly as the caller passed it.
                break;
            case OverspecManager.OverSpecCode.Error_TransCodeCancel:
                // 用户主动取消发布预处理。
                errorMsg = ResourceDictionaryManager.GetResource(
                    "TaskCenter_Failed_PublishCancel");
                break;
            default:
                // Every other code, including unlisted ones, gets the generic transcode-failure
                // text, so the incoming message is discarded.
                errorMsg = ResourceDictionaryManager.GetResource(
                    "PublishCheck_Overspec_TransCode_Failed");
                break;
        }
    }
}
