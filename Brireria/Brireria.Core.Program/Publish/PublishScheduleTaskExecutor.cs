/*
 * Publishes a schedule task. The task's stored JSON becomes a schedule, and each distinct playlist
 * it references is resolved from the override list or else the library. The shared sender then
 * preprocesses, uploads and publishes under the schedule's Uuid with the Schedule program type. If
 * no playlist is found, or any one can't be resolved, the task ends with RunError before anything
 * is sent.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Core.Device.Program.Model;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.TaskCenter;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brireria.Core.Program.Publish;

/// <summary>
/// 排期发布执行器：任务内容为排期（含节目约束 RelationList）的 JSON，排期里的节目从库里取
/// </summary>
public class PublishScheduleTaskExecutor : ITaskExecutor
{
    public void ExecuteAsync(TaskMetadata task, Action<(CustomTaskStatus, int, string?)>? onUpdateStatusProgress)
    {
        // ReadTaskContent has already reported RunError when the row is missing, so a null here
        // just ends the task without a second report.
        string? content = PublishSender.ReadTaskContent(task, onUpdateStatusProgress);
        if (content != null)
        {
            ExecuteWithPlayLists(task, content, onUpdateStatusProgress);
        }
    }

    /// <summary>
    /// 发布排期，到结束才返回。overridePlayLists 里的节目（按 Uuid）代替库里的同一节目。
    /// </summary>
    public void ExecuteWithPlayLists(TaskMetadata task, string scheduleContentJson, Action<(CustomTaskStatus, int, string?)>? onUpdateStatusProgress, IReadOnlyList<PlayListData>? overridePlayLists = null)
    {
        var schedule = JsonConvert.DeserializeObject<ScheduleData>(scheduleContentJson);
        // Distinct keeps a playlist that several relations reference to a single entry. An
        // override with a matching Uuid wins; otherwise the library is queried. A null from either
        // path is caught just below.
        List<PlayListData> playLists = schedule.RelationList.Select(r => r.PlaylistUuid).Distinct()
            .Select(uuid => overridePlayLists?.FirstOrDefault(p => p.Uuid == uuid) ?? NormalSingleton<PlayListManager>.Instance.QueryPlayList(uuid))
            .ToList();
        // One unresolved playlist aborts the whole schedule, and so does a schedule with no
        // relations.
        if (playLists.Count == 0 || playLists.Contains(null))
        {
            NLogHelper.LogError(LogModuleType.TaskCenter, $"排期发布：排期里没有节目或节目已不在 TaskId={task.TaskId} schedule={schedule.Uuid}");
            onUpdateStatusProgress?.Invoke((CustomTaskStatus.RunError, 0, "TaskCenter_Error_RunError".GetResource()));
            return;
        }

        PublishSender.Send(task, playLists, schedule.Uuid, DeviceProgramType.Schedule, (converter, thumbnails) =>
        {
            var mediaList = new List<DesUnit>();
            // mediaList exists only to satisfy the ref parameter. thumbnails is the list the
            // sender later uploads, so whatever ToJson adds to it is sent to the device.
            return converter.ToJson(schedule, task.DeviceModel, playLists, ref mediaList, null, thumbnails);
        }, onUpdateStatusProgress);
    }
}
