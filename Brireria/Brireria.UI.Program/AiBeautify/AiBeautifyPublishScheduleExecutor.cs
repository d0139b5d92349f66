/*
 * Publishes a beautify schedule task. It reads the task row, asks the rasterizer for play lists
 * rendered for this task's device, and calls the wrapped schedule publisher with the unchanged
 * task content plus those play lists as overrides. Errors and a missing row are reported as
 * RunError with zero progress.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Publish;
using Brireria.Core.TaskCenter;

namespace Brireria.UI.Program.AiBeautify;

public sealed class AiBeautifyPublishScheduleExecutor : ITaskExecutor
{
    private readonly PublishScheduleTaskExecutor _inner;
    private readonly AiBeautifyRasterizer _rasterizer;

    public AiBeautifyPublishScheduleExecutor(PublishScheduleTaskExecutor inner, AiBeautifyRasterizer rasterizer)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _rasterizer = rasterizer ?? throw new ArgumentNullException(nameof(rasterizer));
    }

    public void ExecuteAsync(TaskMetadata task, Action<(CustomTaskStatus, int, string?)>? onUpdateStatusProgress)
    {
        try
        {
            var row = NormalSingleton<TaskCenter.TaskCenterDB>.Instance.QueryTaskByGuid(task.TaskId);
            if (row == null)
            {
                NLogHelper.LogError(LogModuleType.TaskCenter, $"AiBeautifyPublishScheduleExecutor QueryTaskByGuid failed TaskId={task.TaskId}");
                onUpdateStatusProgress?.Invoke((CustomTaskStatus.RunError, 0, ResourceDictionaryManager.GetResource("TaskCenter_Error_RunError") as string));
                return;
            }

            var token = task.Cts?.Token ?? CancellationToken.None;

            // The first tuple element is discarded. The device serial number ties the rendering to
            // the device this task targets.
            var (_, playLists) = _rasterizer.RasterizeScheduleWithOverrides(row.TaskContent, task.DeviceSn, token);
            // An empty result is passed as null rather than as an empty list.
            var overrides = playLists.Count > 0 ? playLists : null;

            // The original TaskContent goes through unchanged; the rasterized pages reach
            // publishing only through the overrides argument.
            _inner.ExecuteWithPlayLists(task, row.TaskContent, onUpdateStatusProgress, overrides);
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.TaskCenter, $"AiBeautifyPublishScheduleExecutor failed TaskId={task.TaskId}", ex);
            onUpdateStatusProgress?.Invoke((CustomTaskStatus.RunError, 0, ex.Message));
        }
    }
}
