/*
 * Runs a publish task end to end on the calling thread. It preprocesses images and videos for the
 * device, converts each playlist, builds the plan through the caller's toJson callback, writes
 * protocol files into a per-task folder, uploads every file, then asks the device to publish.
 * Progress goes through a local helper that drops repeated values and maps each stage into its own
 * band, so the bar rises through preprocessing and upload to 100 on completion. Each failure path
 * reports once and returns; cancellation and other exceptions are caught, and the task folder is
 * deleted in finally whatever the outcome.
 */
using brireria.Core.Device.Model.Device;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Core.Device.Program;
using Brireria.Core.Device.Program.Model;
using Brireria.Core.Program.Convert;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Overspec;
using Brireria.Core.TaskCenter;
using Brireria.UI.TaskCenter;
using Config;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DeviceFileInfo = brireria.Core.Device.Model.Publish.FileInfo;

namespace Brireria.Core.Program.Publish;

/// <summary>
/// 发布任务的执行：超规格预处理、转为发布包、把协议文件、媒体与缩略图上传到设备，再发布节目
/// </summary>
internal static class PublishSender
{
    /// <summary>
    /// 进度：预处理（旋转、转码）0–20，上传 20–99，设备确认发布后 100
    /// </summary>
    private const int PreprocessEndProgress = 20;
    /// <summary>
    /// Upload fills the band from PreprocessEndProgress up to this value, leaving 100 for the
    /// device's confirmation.
    /// </summary>
    private const int UploadEndProgress = 99;

    /// <summary>
    /// 任务行里的内容；没有这一行时报告出错并返回 null
    /// </summary>
    internal static string? ReadTaskContent(TaskMetadata task, Action<(CustomTaskStatus, int, string?)>? report)
    {
        // The content lives in TaskCenterDB under the same TaskId; without that row the task has
        // nothing to run.
        var row = NormalSingleton<TaskCenterDB>.Instance.QueryTaskByGuid(task.TaskId);
        if (row == null)
        {
            NLogHelper.LogError(LogModuleType.TaskCenter, $"发布任务没有任务行 TaskId={task.TaskId}");
            report?.Invoke((CustomTaskStatus.RunError, 0, "TaskCenter_Error_RunError".GetResource()));
        }
        return row?.TaskContent;
    }

    /// <summary>
    /// 把 playLists（toJson 把它们转为发布包）发布到任务的设备，到结束才返回
    /// </summary>
    internal static void Send(TaskMetadata task, List<PlayListData> playLists, string identifier, DeviceProgramType programType,
        Func<BaseConvertProtocol, List<DeviceFileInfo>, Planlist> toJson, Action<(CustomTaskStatus, int, string?)>? report)
    {
        DeviceModel deviceModel = task.DeviceModel;
        // The linked source lets the task's own token cancel every stage. When the task has no
        // token, it still supplies a token to pass down.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(task.Cts?.Token ?? CancellationToken.None);
        // 协议文件写到本任务自己的目录，发布结束后删掉
        string folder = CommonFolderHelper.GetConfigPath(task.TaskId, "Publish");
        // Holds the last reported value. Failure reports reuse it, so a failed or cancelled task
        // keeps the progress it had reached.
        int progress = 0;
        void ReportProgress(int value)
        {
            // Skipping equal values avoids flooding the task center with identical Running
            // updates, since upload callbacks can fire many times within one percent.
            if (value != progress)
            {
                progress = value;
                report?.Invoke((CustomTaskStatus.Running, value, null));
            }
        }

        try
        {
            report?.Invoke((CustomTaskStatus.Running, 0, null));
            var overspecManager = new OverspecManager();
            // Image conversion runs before video preprocessing and reports no progress of its own.
            overspecManager.PicTranscodingProtocolConversion(playLists);
            string errorMsg = string.Empty;
            var overspecCode = overspecManager.VideoTranscodingProtocolConversion(playLists, deviceModel, cts,
                p => ReportProgress((int)(p.UnifiedProgress * PreprocessEndProgress / 100)), ref errorMsg);
            if (overspecCode != OverspecManager.OverSpecCode.OK)
            {
                NLogHelper.LogError(LogModuleType.TaskCenter, $"发布预处理失败 TaskId={task.TaskId} code={overspecCode} {errorMsg}");
                // The token is checked as well, so a cancel that surfaces as some other failure
                // code is still reported as Cancelled.
                bool cancelled = overspecCode == OverspecManager.OverSpecCode.Cancel || cts.IsCancellationRequested;
                report?.Invoke((cancelled ? CustomTaskStatus.Cancelled : CustomTaskStatus.RunError, progress, errorMsg));
                return;
            }
            // Transcoding changes file sizes, so the playlists' recorded sizes are refreshed
            // before they are converted.
            OverspecManager.RefreshPlayListFileSizesAfterTranscoding(playLists);
            var converter = ConvertProtocolFactory.CreateProtocolConvert();
            foreach (var playList in playLists)
            {
                converter.PointToPointConverter(playList, deviceModel, cts.Token);
            }

            var thumbnails = new List<DeviceFileInfo>();
            // toJson receives the converter after every playlist has been converted, plus an empty
            // thumbnail list it may append to. A null plan counts as a conversion failure.
            Planlist planlist = toJson(converter, thumbnails);
            if (planlist == null)
            {
                NLogHelper.LogError(LogModuleType.TaskCenter, $"发布转换失败 TaskId={task.TaskId}");
                report?.Invoke((CustomTaskStatus.RunError, progress, "TaskCenter_Error_RunError".GetResource()));
                return;
            }

            // Protocol files land in the per-task folder, which is why every file found there is
            // uploaded below.
            new ConvertToJsonFile().ExportConvertProtocolToFile(planlist, folder);
            DeviceFileInfo ToFile(string path, string md5, string name) => new DeviceFileInfo(path, md5, FileManager.GetFileSizeByFilePath(path), name);
            // The upload list is the folder's files, then the plan's resources, then thumbnails.
            // DistinctBy keeps only the first file with each name, so a later entry sharing a name
            // is dropped.
            List<DeviceFileInfo> files = Directory.GetFiles(folder).Select(path => ToFile(path, FileManager.GetMD5WithFilePath(path), Path.GetFileName(path)))
                .Concat(planlist.Resources.Select(unit => ToFile(unit.Url, unit.Md5, unit.FileName)))
                .Concat(thumbnails)
                .DistinctBy(file => file.Name)
                .ToList();

            var repository = new DeviceProgramRepository(deviceModel);
            // Max(1, …) avoids dividing by zero when every file is empty.
            long total = Math.Max(1, files.Sum(file => file.Size));
            long sent = 0;
            foreach (var file in files)
            {
                var uploaded = repository.UploadFile(file, count =>
                {
                    sent += count;
                    // Maps bytes into 20–99; with 1,000 total bytes and 500 sent, 20 + 500 × 79 /
                    // 1000 = 59. Multiplying before dividing, in long, keeps small byte counts
                    // from truncating to 0.
                    ReportProgress(PreprocessEndProgress + (int)(sent * (UploadEndProgress - PreprocessEndProgress) / total));
                }, cts.Token).GetAwaiter().GetResult();
                if (!uploaded.IsSuccess)
                {
                    NLogHelper.LogError(LogModuleType.TaskCenter, $"上传失败 TaskId={task.TaskId} file={file.Name} code={uploaded.Code} {uploaded.Message}");
                    report?.Invoke((CustomTaskStatus.RunError, progress, uploaded.Message));
                    return;
                }
            }

            // The device receives the names of all uploaded files, along with identifier and the
            // plan's name.
            var request = new PublishProgramRequest { Identifier = identifier, Name = planlist.Name, ProgramType = programType, Files = files.Select(file => file.Name).ToList() };
            var published = repository.PublishProgram(request).GetAwaiter().GetResult();
            if (!published.IsSuccess)
            {
                NLogHelper.LogError(LogModuleType.TaskCenter, $"发布失败 TaskId={task.TaskId} code={published.Code} {published.Message}");
                report?.Invoke((CustomTaskStatus.RunError, progress, published.Message));
                return;
            }
            NLogHelper.LogInfo(LogModuleType.TaskCenter, $"发布完成 TaskId={task.TaskId} sn={deviceModel.Sn} name={planlist.Name} files={files.Count}");
            report?.Invoke((CustomTaskStatus.Completed, 100, null));
        }
        catch (OperationCanceledException)
        {
            NLogHelper.LogInfo(LogModuleType.TaskCenter, $"发布已取消 TaskId={task.TaskId}");
            // Cancellation keeps the progress reached rather than resetting it to 0.
            report?.Invoke((CustomTaskStatus.Cancelled, progress, null));
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.TaskCenter, $"发布异常 TaskId={task.TaskId}", ex);
            report?.Invoke((CustomTaskStatus.RunError, progress, ex.Message));
        }
        finally
        {
            // Runs on every exit path, including the early returns, so protocol files from one
            // task never remain for the next.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
