/*
 * Runs device imports in the background. AddTask records the task and starts RunAsync, which pages
 * through the device's program list until the wanted identifier turns up, then writes it onto the
 * local playlist and saves it. Every final outcome is stored on the playlist and raised through
 * SetStatus to the handlers registered under the task's id. One lock guards both the task list and
 * the handler table, and handlers are invoked outside it.
 */
using BLL.Program;
using Brireria.Base.Log;
using Brireria.Base.Utils.Models;
using Brireria.Core.Device.Program;
using Brireria.Core.Device.Program.Model;
using Brireria.Core.ProgramImport.Model;
using brireria.Core.Device.Model.Protocol;

namespace Brireria.Core.ProgramImport;

/// <summary>
/// 从设备导入节目的任务：加入即在后台执行，状态变化通知按任务 id 注册的处理器
/// </summary>
public class ProgramImportFromDeviceTaskManager
{
    private const int ProgramListPageSize = 20;
    private readonly object _lock = new object();
    private readonly List<ProgramImportFromDeviceTask> _tasks = new List<ProgramImportFromDeviceTask>();
    /// <summary>
    /// Per-task multicast delegates keyed by TaskId; an entry is removed once its last handler is
    /// gone.
    /// </summary>
    private readonly Dictionary<string, EventHandler<ProgramImportFromDeviceTask>> _handlers = new Dictionary<string, EventHandler<ProgramImportFromDeviceTask>>();

    /// <summary>
    /// 节目 Uuid 对应的任务（没有则为 null）
    /// </summary>
    public ProgramImportFromDeviceTask FindTask(string playListUuid)
    {
        lock (_lock)
        {
            // Matches on the local playlist's Uuid, not the device identifier; if several tasks
            // share it, the first one added is returned.
            return _tasks.FirstOrDefault(t => t.ProgramListData?.Uuid == playListUuid);
        }
    }

    public Task AddTask(ProgramImportFromDeviceTask task)
    {
        lock (_lock)
        {
            _tasks.Add(task);
        }
        // The returned Task is the running import, so callers can await it, while status also
        // arrives through handlers.
        return Task.Run(() => RunAsync(task));
    }

    public void RemoveTask(ProgramImportFromDeviceTask task)
    {
        lock (_lock)
        {
            _tasks.Remove(task);
        }
    }

    public void CancelTask(ProgramImportFromDeviceTask task)
    {
        // Only signals the token. RunAsync notices it while awaiting a page or at the check after
        // the loop.
        task.Cancellation.Cancel();
    }

    public void AddTaskEventHandler(string taskId, EventHandler<ProgramImportFromDeviceTask> handler)
    {
        lock (_lock)
        {
            // Delegate + combines with null, so the first handler for an id is stored as is.
            _handlers[taskId] = _handlers.GetValueOrDefault(taskId) + handler;
        }
    }

    public void RemoveTaskEventHandler(string taskId, EventHandler<ProgramImportFromDeviceTask> handler)
    {
        lock (_lock)
        {
            // Delegate − gives null once the last handler is removed, and then the key is dropped.
            var rest = _handlers.GetValueOrDefault(taskId) - handler;
            if (rest == null)
            {
                _handlers.Remove(taskId);
            }
            else
            {
                _handlers[taskId] = rest;
            }
        }
    }

    private async Task RunAsync(ProgramImportFromDeviceTask task)
    {
        // Handlers see RUNNING before the first device request.
        SetStatus(task, ProgramImportFromDeviceTaskStatus.RUNNING, null);
        var token = task.Cancellation.Token;
        ProgramInfo program = null;
        ResultData<DevicePlayListData> result;
        try
        {
            // 逐页查找，满页说明后面可能还有
            for (int page = 1; ; page++)
            {
                // The repository delivers the list through a callback, so a TaskCompletionSource
                // turns it into something awaitable.
                var list = new TaskCompletionSource<ResultData<DevicePlayListData>>();
                var request = new GetDeviceProgramRequest { Page = page, PageSize = ProgramListPageSize };
                new DeviceProgramRepository(task.Device).GetDeviceProgramList(list.SetResult, GetDeviceProgramRequest.ToDictionary(request));
                // WaitAsync throws TimeoutException if no callback arrives within 30 seconds, and
                // OperationCanceledException on cancel. Each is mapped to a failure code below.
                result = await list.Task.WaitAsync(TimeSpan.FromSeconds(30), token).ConfigureAwait(false);
                program = result?.Data?.programInfos.FirstOrDefault(p => p.identifier == task.DeviceProgramId);
                // Stops on a hit, on a page with no data, or on a short page; with a page size of
                // 20, a page of 13 means there are no further pages.
                if (program != null || result?.Data == null || result.Data.programInfos.Count < ProgramListPageSize)
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            Fail(task, ProgramImportFromDeviceFailCode.Canceled);
            return;
        }
        catch (TimeoutException)
        {
            Fail(task, ProgramImportFromDeviceFailCode.DeviceUnreachable);
            return;
        }

        // Catches a cancel that arrived after the last page had already completed.
        if (token.IsCancellationRequested)
        {
            Fail(task, ProgramImportFromDeviceFailCode.Canceled);
            return;
        }
        // Null data means the last page request failed, so the device counts as unreachable even
        // if earlier pages succeeded.
        if (result?.Data == null)
        {
            Fail(task, ProgramImportFromDeviceFailCode.DeviceUnreachable);
            return;
        }
        if (program == null)
        {
            Fail(task, ProgramImportFromDeviceFailCode.ProgramNotFound);
            return;
        }

        var playList = task.ProgramListData;
        playList.ProgramId = program.identifier;
        playList.ImportBySn = task.Device.Sn;
        playList.ImportTaskStatus = (int)ProgramImportFromDeviceTaskStatus.COMPLETE;
        playList.ImportTaskFailCode = 0;
        // The fields are set before saving; if the save fails, Fail overwrites the status and code
        // and saves again.
        if (!NormalSingleton<PlayListService>.Instance.UpdatePlayList(playList))
        {
            Fail(task, ProgramImportFromDeviceFailCode.SaveFailed);
            return;
        }
        NLogHelper.LogInfo(LogModuleType.Program, $"从设备导入节目完成 sn={task.Device.Sn} id={program.identifier} name={program.name}");
        SetStatus(task, ProgramImportFromDeviceTaskStatus.COMPLETE, null);
    }

    private void Fail(ProgramImportFromDeviceTask task, ProgramImportFromDeviceFailCode code)
    {
        NLogHelper.LogInfo(LogModuleType.Program, $"从设备导入节目失败 sn={task.Device?.Sn} id={task.DeviceProgramId} code={code}");
        task.ProgramListData.ImportTaskStatus = (int)ProgramImportFromDeviceTaskStatus.FAIL;
        task.ProgramListData.ImportTaskFailCode = (int)code;
        NormalSingleton<PlayListService>.Instance.UpdatePlayList(task.ProgramListData);
        SetStatus(task, ProgramImportFromDeviceTaskStatus.FAIL, (int)code);
    }

    private void SetStatus(ProgramImportFromDeviceTask task, ProgramImportFromDeviceTaskStatus status, int? failCode)
    {
        task.Status = status;
        task.FailCode = failCode;
        EventHandler<ProgramImportFromDeviceTask> handler;
        lock (_lock)
        {
            handler = _handlers.GetValueOrDefault(task.TaskId);
        }
        // Handlers run on the import's background thread and outside the lock, so a handler can
        // add or remove handlers without waiting on it.
        handler?.Invoke(this, task);
    }
}
