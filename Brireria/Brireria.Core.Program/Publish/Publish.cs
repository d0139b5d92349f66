/*
 * Starts publishing as task-center tasks. Both entry points serialize their data to JSON and go
 * through StartTask. StartTask creates task metadata with a new id and its own cancellation
 * source, stores the JSON in the task database, and then hands the task to the task manager with
 * the chosen executor. The insert comes before AddTask, so the content is already stored when the
 * executor can run.
 */
using brireria.Core.Device.Model.Device;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.TaskCenter;
using Brireria.UI.TaskCenter;
using Newtonsoft.Json;
using System;
using System.Threading;

namespace Brireria.Core.Program.Publish;

/// <summary>
/// 发布节目到设备
/// </summary>
public static class Publish
{
    /// <summary>
    /// 把节目作为任务中心的一个发布任务（内容存入 TaskCenterDB），在后台转换、上传并发布到设备。
    /// 同一 transactionId 的任务为一个任务组，进度与状态经 PublichTaskManager 与 MessageCenter 报告。
    /// </summary>
    public static void StartPublish(DeviceModel deviceModel, PlayListData playListData, string transactionId)
    {
        // The device is not checked for null here, unlike StartPublishSchedule.
        StartTask(deviceModel, playListData.Name, JsonConvert.SerializeObject(playListData), transactionId, PublichTaskManager.GetInstance().PlayListExecutor);
    }

    /// <summary>
    /// 把排期（含节目约束）同样存为发布任务，由排期执行器发布；没有设备时不建任务，返回 false。
    /// </summary>
    public static bool StartPublishSchedule(DeviceModel? deviceModel, ScheduleData scheduleData, string transactionId)
    {
        // Nothing is stored and no task is created when there is no device.
        if (deviceModel == null)
        {
            return false;
        }
        StartTask(deviceModel, scheduleData.Name, JsonConvert.SerializeObject(scheduleData), transactionId, PublichTaskManager.GetInstance().ScheduleExecutor);
        return true;
    }

    private static void StartTask(DeviceModel deviceModel, string name, string content, string transactionId, ITaskExecutor executor)
    {
        // Every call gets a new TaskId; tasks are grouped only through the given transactionId.
        var task = new TaskMetadata
        {
            TaskId = Guid.NewGuid().ToString(),
            TransactionId = transactionId,
            TaskName = name,
            DeviceSn = deviceModel.Sn,
            DeviceModel = deviceModel,
            Cts = new CancellationTokenSource(),
        };
        // The stored row holds only the id, name, device serial and JSON content; the metadata
        // with its cancellation source goes to the manager.
        NormalSingleton<TaskCenterDB>.Instance.Insert(new TaskCenterEntity
        {
            TaskId = task.TaskId,
            TaskName = task.TaskName,
            DeviceSn = task.DeviceSn,
            TaskContent = content,
        });
        PublichTaskManager.GetInstance().AddTask(task, executor);
    }
}
