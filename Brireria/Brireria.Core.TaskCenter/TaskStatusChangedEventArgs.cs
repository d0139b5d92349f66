/*
 * Event data holding the affected task object itself, not a copy of its fields.
 */
namespace Brireria.Core.TaskCenter;

/// <summary>
/// 任务状态变了
/// </summary>
public class TaskStatusChangedEventArgs : EventArgs
{
    public TaskStatusChangedEventArgs(TaskMetadata task)
    {
        Task = task;
    }

    public TaskMetadata Task { get; }
}
