namespace Brireria.Core.TaskCenter;

/// <summary>
/// 任务执行器：执行一个任务，经 onUpdateStatusProgress 报告（状态，进度，文案）。执行到任务结束才返回。
/// </summary>
public interface ITaskExecutor
{
    void ExecuteAsync(TaskMetadata task, Action<(CustomTaskStatus, int, string?)>? onUpdateStatusProgress);
}
