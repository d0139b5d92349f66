namespace Brireria.Core.AiCommon.Model;

/// <summary>
/// 云端 AI 历史（一次生成任务）的状态。
/// </summary>
public sealed class AiCommonHistoryRecord
{
    /// <summary>已完成，ResultData 为结果</summary>
    public const int StatusCompleted = 5;

    /// <summary>已失败，ErrorCode 为原因</summary>
    public const int StatusFailed = 6;

    public long Id { get; set; }

    /// <summary>5 完成、6 失败，其余值都算进行中</summary>
    public int Status { get; set; }

    /// <summary>当前步骤（进行中时）</summary>
    public int? Step { get; set; }

    public string? StepTitle { get; set; }

    public string? StepSubtitle { get; set; }

    /// <summary>结果 JSON（完成时）</summary>
    public string? ResultData { get; set; }

    public int? ErrorCode { get; set; }
}
