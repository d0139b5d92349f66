/*
 * Runs a program publish task. It reads the stored JSON, deserializes it into one PlayListData and
 * passes it to PublishSender.Send. Send is given a callback that converts the program to the
 * device protocol for the task's device. ExecuteWithContent can also be called directly with JSON,
 * which skips reading the stored content.
 */
using Brireria.Core.Device.Program.Model;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.TaskCenter;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Brireria.Core.Program.Publish;

/// <summary>
/// 节目发布执行器：任务内容为节目的 JSON
/// </summary>
public class PublishPlayListExecutor : ITaskExecutor
{
    public void ExecuteAsync(TaskMetadata task, Action<(CustomTaskStatus, int, string?)>? onUpdateStatusProgress)
    {
        string? content = PublishSender.ReadTaskContent(task, onUpdateStatusProgress);
        // A null content ends the task here without sending anything.
        if (content != null)
        {
            ExecuteWithContent(task, content, onUpdateStatusProgress);
        }
    }

    /// <summary>
    /// 发布 playListContentJson 所写的节目，到结束才返回
    /// </summary>
    public void ExecuteWithContent(TaskMetadata task, string playListContentJson, Action<(CustomTaskStatus, int, string?)>? onUpdateStatusProgress)
    {
        var playList = JsonConvert.DeserializeObject<PlayListData>(playListContentJson);
        // The program's Uuid and the Normal type go to Send, and the lambda runs inside Send with
        // the converter and thumbnail list that Send supplies.
        PublishSender.Send(task, new List<PlayListData> { playList }, playList.Uuid, DeviceProgramType.Normal, (converter, thumbnails) =>
        {
            var mediaList = new List<DesUnit>();
            return converter.ToJson(playList, task.DeviceModel, ref mediaList, null, thumbnails);
        }, onUpdateStatusProgress);
    }
}
