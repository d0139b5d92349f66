/*
 * Singleton that runs publish tasks in the background, tracks unfinished tasks, groups tasks by
 * transaction, and lets only one publish rotate or transcode video at a time through a one-slot
 * semaphore. AddTask records a task and runs its executor on the thread pool. Every executor
 * update goes through UpdateTask, which changes the task under the lock and computes group
 * progress. It then publishes that progress, plus any status change, to TaskStatusChanged and the
 * message center. Completed tasks leave the list and have their stored content deleted.
 */
using System.Threading;
using System.Threading.Tasks;
using Base.MessageCenter;
using Brireria.Base.Log;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Publish;
using Brireria.UI.TaskCenter;

namespace Brireria.Core.TaskCenter;

/// <summary>
/// 发布任务管理：同一时刻只允许一个发布做视频旋转或转码（转码闸门）；
/// 发布任务在后台执行，状态与进度经 TaskStatusChanged 事件和 MessageCenter 报告
/// </summary>
public class PublichTaskManager
{
    private static readonly PublichTaskManager _instance = new PublichTaskManager();

    /// <summary>
    /// One slot, so a second publish blocks in WaitForTranscodingAsync until the first calls
    /// ReleaseTranscoding.
    /// </summary>
    private readonly SemaphoreSlim _transcodingGate = new SemaphoreSlim(1, 1);

    private readonly object _tasksLock = new object();

    /// <summary>
    /// 未完成的任务（执行中、等待、失败、取消）；完成的任务移出
    /// </summary>
    private readonly List<TaskMetadata> _tasks = new List<TaskMetadata>();

    /// <summary>
    /// 事务号 → 任务组（含已完成的任务），组内任务都结束后移出
    /// </summary>
    private readonly Dictionary<string, List<TaskMetadata>> _groups = new Dictionary<string, List<TaskMetadata>>();

    /// <summary>
    /// 任务状态变了（在执行任务的线程上）
    /// </summary>
    public event EventHandler<TaskStatusChangedEventArgs>? TaskStatusChanged;

    /// <summary>
    /// 节目发布与排期发布所用的执行器；程序启动时登记 AI 美化的执行器（发布前把美化完成的页换成页图）
    /// </summary>
    public ITaskExecutor PlayListExecutor { get; private set; } = new PublishPlayListExecutor();

    public ITaskExecutor ScheduleExecutor { get; private set; } = new PublishScheduleTaskExecutor();

    /// <summary>
    /// AddTask takes its executor from the caller, so a swap here affects only executors read
    /// afterwards.
    /// </summary>
    public void RegisterExecutors(ITaskExecutor playListExecutor, ITaskExecutor scheduleExecutor)
    {
        PlayListExecutor = playListExecutor;
        ScheduleExecutor = scheduleExecutor;
    }

    public static PublichTaskManager GetInstance()
    {
        return _instance;
    }

    /// <summary>
    /// 取得转码闸门。调用方不 await，所以在返回前就阻塞到取得为止；
    /// 取消时抛出 OperationCanceledException。取得后须调用 ReleaseTranscoding 一次。
    /// </summary>
    public Task WaitForTranscodingAsync(CancellationToken cancellationToken)
    {
        _transcodingGate.Wait(cancellationToken);
        return Task.CompletedTask;
    }

    /// <summary>
    /// 放开转码闸门
    /// </summary>
    public void ReleaseTranscoding()
    {
        _transcodingGate.Release();
    }

    /// <summary>
    /// 未完成的任务
    /// </summary>
    public List<TaskMetadata> GetAllTasks()
    {
        lock (_tasksLock)
        {
            // Returns a copy so callers can enumerate it while tasks are added or removed.
            return _tasks.ToList();
        }
    }

    /// <summary>
    /// 加入任务，在后台用 executor 执行
    /// </summary>
    public void AddTask(TaskMetadata task, ITaskExecutor executor)
    {
        lock (_tasksLock)
        {
            _tasks.Add(task);
            // The first task of a transaction creates its group; later tasks with the same id join
            // it.
            if (!_groups.TryGetValue(task.TransactionId, out var group))
            {
                _groups[task.TransactionId] = group = new List<TaskMetadata>();
            }
            group.Add(task);
        }
        NLogHelper.LogInfo(LogModuleType.TaskCenter, $"加入任务 TaskId={task.TaskId} name={task.TaskName} sn={task.DeviceSn} transaction={task.TransactionId}");
        // Announces the task in its Waiting state before the executor starts.
        OnTaskStatusChanged(task);
        Task.Run(() =>
        {
            try
            {
                // Each executor report goes through UpdateTask; ExecuteAsync blocks this pool
                // thread until the task ends.
                executor.ExecuteAsync(task, update => UpdateTask(task, update));
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.TaskCenter, $"任务执行异常 TaskId={task.TaskId}", ex);
                // An exception escaping the executor becomes RunError with progress 0.
                UpdateTask(task, (CustomTaskStatus.RunError, 0, ex.Message));
            }
        });
    }

    private void UpdateTask(TaskMetadata task, (CustomTaskStatus Status, int Progress, string? Message) update)
    {
        bool statusChanged;
        TaskGroupProgressInfo groupProgress;
        lock (_tasksLock)
        {
            // Compared before overwriting, so updates that change only progress don't raise
            // TaskStatusChanged.
            statusChanged = task.TaskStatus != update.Status;
            task.TaskStatus = update.Status;
            // Completed forces 100 whatever the executor reported.
            task.Progress = update.Status == CustomTaskStatus.Completed ? 100 : update.Progress;
            task.Message = update.Message;
            if (update.Status == CustomTaskStatus.Completed)
            {
                _tasks.Remove(task);
            }

            // The group exists from AddTask until every one of its members reaches Completed,
            // Failed or Cancelled.
            var group = _groups[task.TransactionId];
            groupProgress = new TaskGroupProgressInfo
            {
                TaskName = task.TaskName,
                TaskCount = group.Count,
                CompletedCount = group.Count(t => t.TaskStatus == CustomTaskStatus.Completed),
                TotalProgress = (int)group.Average(t => t.Progress),
            };
            // Failed and Cancelled count as finished for removing the group, even though such
            // tasks stay in the task list.
            if (group.All(t => t.TaskStatus is CustomTaskStatus.Completed or CustomTaskStatus.Failed or CustomTaskStatus.Cancelled))
            {
                _groups.Remove(task.TransactionId);
            }
        }

        if (update.Status == CustomTaskStatus.Completed)
        {
            // 完成的任务不再需要它的内容
            NormalSingleton<TaskCenterDB>.Instance.Delete(x => x.TaskId == task.TaskId);
        }
        // Group progress is published on every update, even when the status is unchanged.
        MessageCenter.Instance.Publish(this, new MessageEventArgs("TaskCenter_TaskGroupProgressChanged", groupProgress));
        if (statusChanged)
        {
            NLogHelper.LogInfo(LogModuleType.TaskCenter, $"任务 TaskId={task.TaskId} 状态={task.TaskStatus} 进度={task.Progress} {task.Message}");
            OnTaskStatusChanged(task);
        }
    }

    private void OnTaskStatusChanged(TaskMetadata task)
    {
        TaskStatusChanged?.Invoke(this, new TaskStatusChangedEventArgs(task));
        MessageCenter.Instance.Publish(this, new MessageEventArgs("TaskCenter_TaskStatusChanged", task));
    }
}
