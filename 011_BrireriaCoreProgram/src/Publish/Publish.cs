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
        var task = new TaskMetadata
        {
            TaskId = Guid.NewGuid().ToString(),
            TransactionId = transactionId,
            TaskName = playListData.Name,
            DeviceSn = deviceModel.Sn,
            DeviceModel = deviceModel,
            Cts = new CancellationTokenSource(),
        };
        NormalSingleton<TaskCenterDB>.Instance.Insert(new TaskCenterEntity
        {
            TaskId = task.TaskId,
            TaskName = task.TaskName,
            DeviceSn = task.DeviceSn,
            TaskContent = JsonConvert.SerializeObject(playListData),
        });
        PublichTaskManager.GetInstance().AddTask(task, PublichTaskManager.GetInstance().PlayListExecutor);
    }
}
