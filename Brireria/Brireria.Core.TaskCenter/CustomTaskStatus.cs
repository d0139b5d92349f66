namespace Brireria.Core.TaskCenter;

/// <summary>
/// 任务中心里任务的状态。执行器以 RunError 报告运行出错，任务即为 Failed。
/// </summary>
public enum CustomTaskStatus
{
    Waiting,
    Running,
    Completed,
    Failed,
    Cancelled,
    RunError = Failed,
}
