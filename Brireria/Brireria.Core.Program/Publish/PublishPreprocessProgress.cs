/*
 * Carries the current preprocessing phase together with one 0–100 value that spans both rotation
 * and transcoding. Callers can drive a single combined bar from it, and the callback hands each
 * update on so it can be remapped elsewhere.
 */
namespace Brireria.Core.Program.Publish;

/// <summary>
/// 发布预处理（旋转、转码）的阶段
/// </summary>
public enum PublishPreprocessPhase
{
    WaitingRotate,
    Rotating,
    WaitingTranscode,
    Transcoding,
}

/// <summary>
/// 发布预处理进度：阶段与合并条上的百分比（旋转 0–25，转码 25–100）
/// </summary>
public sealed class PublishPreprocessProgress
{
    public PublishPreprocessProgress(PublishPreprocessPhase phase, double unifiedProgress)
    {
        Phase = phase;
        UnifiedProgress = unifiedProgress;
    }

    public PublishPreprocessPhase Phase { get; }

    public double UnifiedProgress { get; }
}

/// <summary>
/// 发布预处理进度回调
/// </summary>
public delegate void PublishPreprocessCallback(PublishPreprocessProgress progress);
