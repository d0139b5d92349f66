/*
 * Step progress of a cloud task, plus a helper that clamps step indices.
 */
namespace Brireria.Core.AiCommon.Progress;

/// <summary>
/// 云任务的步骤进度。
/// </summary>
public sealed class AiCommonStepProgress
{
    public int? StepIndex { get; init; }

    public string? Title { get; init; }

    public string? Subtitle { get; init; }

    /// <summary>步骤序号落到 0..stepCount 之内</summary>
    public static int ApplyStepIndex(int stepIndex, int stepCount)
    {
        // stepIndex 7 with stepCount 5 gives 5; a negative stepCount makes every result 0.
        return Math.Clamp(stepIndex, 0, Math.Max(0, stepCount));
    }
}
