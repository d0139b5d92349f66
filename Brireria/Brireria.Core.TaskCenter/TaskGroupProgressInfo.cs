/*
 * Snapshot of one transaction's task group, built on each member update and sent through the
 * message center.
 */
namespace Brireria.Core.TaskCenter;

/// <summary>
/// 任务组（同一事务的任务）的总进度
/// </summary>
public class TaskGroupProgressInfo
{
    public string TaskName { get; set; }

    /// <summary>
    /// 各任务进度的平均值 0–100
    /// </summary>
    public int TotalProgress { get; set; }

    public int TaskCount { get; set; }

    public int CompletedCount { get; set; }
}
