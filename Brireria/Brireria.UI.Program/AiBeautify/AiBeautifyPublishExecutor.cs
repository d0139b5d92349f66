/*
 * Publishes a beautify task by reading its row from the task-center database, turning the stored
 * task content into ordinary play-list JSON through the rasterizer, and handing that JSON to the
 * wrapped play-list publisher. Every failure is reported through the status callback as RunError
 * with zero progress.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Publish;
using Brireria.Core.TaskCenter;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>
/// 美化任务发布执行器：先将任务内容转成普通 PlayList JSON，再复用原节目发布器。
/// </summary>
public sealed class AiBeautifyPublishExecutor : ITaskExecutor
{
    private readonly PublishPlayListExecutor _inner;
    private readonly AiBeautifyRasterizer _rasterizer;

    public AiBeautifyPublishExecutor(PublishPlayListExecutor inner, AiBeautifyRasterizer rasterizer)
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
                NLogHelper.LogError(LogModuleType.TaskCenter, $"AiBeautifyPublishExecutor QueryTaskByGuid failed TaskId={task.TaskId}");
                onUpdateStatusProgress?.Invoke((CustomTaskStatus.RunError, 0, ResourceDictionaryManager.GetResource("TaskCenter_Error_RunError") as string));
                return;
            }

            // Tasks without a cancellation source run with CancellationToken.None, so their
            // rasterizing cannot be cancelled.
            var token = task.Cts?.Token ?? CancellationToken.None;
            string playListContentJson = _rasterizer.RasterizePlayListJson(row.TaskContent, token);
            // From here on, progress and the final status come from the inner publisher through
            // the same callback.
            _inner.ExecuteWithContent(task, playListContentJson, onUpdateStatusProgress);
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.TaskCenter, $"AiBeautifyPublishExecutor failed TaskId={task.TaskId}", ex);
            // Any exception from the query, the rasterizer or the inner publisher ends here. The
            // raw exception message becomes the status text, unlike the localized text used when
            // the row is missing.
            onUpdateStatusProgress?.Invoke((CustomTaskStatus.RunError, 0, ex.Message));
        }
    }
}
