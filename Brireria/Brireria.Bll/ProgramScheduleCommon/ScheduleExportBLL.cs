/*
 * Exports a schedule as a USB package folder. It resolves the schedule's playlists and tries to
 * rasterize each one, falling back to the original on failure. In play mode it then runs picture
 * and video transcoding and point-to-point conversion. After that it writes the schedule protocol
 * JSON under "program", copies the referenced media under "media", and records the program in
 * "command.json". ExportSchedule runs these steps in a fixed order: CreateScheduleJsonFile fills
 * the media list and JSON MD5, which CopyMediaFile and ExportCommandFile then use. Failures return
 * false and are reported through onFailure and the progress callback, and SetUDiskPlayCommandFile
 * separately rewrites the play flags of an existing command file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Publish;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Bll.Schedule;
using Brireria.Core.Program.Convert;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.USBProgram;
using Brireria.Core.Program.Overspec;
using Brireria.Core.Program.Publish;

namespace Brireria.Bll.ProgramScheduleCommon;

    /// <summary>
    /// 排期导出USB
    /// </summary>
    public class ScheduleExportBLL
    {
        /// <summary>
        /// Play-mode progress milestones on a local 0–100 scale: protocol writing reports 5, media
        /// copying spreads files across 5 to 95, and finishing reports 100.
        /// </summary>
        private const int UDiskExportProtocolLocalProgress = 5;
        private const int UDiskExportMediaCopyStartLocalProgress = 5;
        private const int UDiskExportMediaCopyEndLocalProgress = 95;
        private const int UDiskExportMediaCopySpanLocalProgress =
            UDiskExportMediaCopyEndLocalProgress - UDiskExportMediaCopyStartLocalProgress;

        /// <summary>
        /// U 盘排期是否需要超规格处理链路（转码/缓启动等）。与 <see cref="ExportSchedule"/> 里播放模式下的判断一致：
        /// 须先经 <see cref="OverspecManager.PicTranscodingProtocolConversion"/> 后再调用本方法。
        /// </summary>
        public static UDiskPreprocessNeed EvaluateUDiskPreprocessNeed(
            IReadOnlyList<PlayListData> playlists,
            DeviceModel deviceModel)
        {
            // A fresh OverspecManager is created on each call, so no state carries over between
            // evaluations.
            return new OverspecManager().EvaluateUDiskPreprocessNeed(playlists, deviceModel);
        }

        #region 排期导出
        /// <summary>
        /// 排期导出
        /// </summary>
        /// <param name="scheduleModel"></param>
        /// <param name="deviceModel"></param>
        /// <param name="selectPath"></param>
        /// <param name="isPlay"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public static bool ExportSchedule(ScheduleData scheduleModel,
            DeviceModel deviceModel, string selectPath, bool isPlay, Action<ProgressStatus, int, string> updateProgress, CancellationToken cancellationToken, bool resetCommandFile = false, Action<ExportErrorCode>? onFailure = null)
        {
            // Local failure helper: it always returns false so callers can write "return
            // SetExportFailure(...)". Cancel paths pass notifyProgress false, so the caller gets
            // the Cancel code through onFailure but no Failed status or message.
            bool SetExportFailure(ExportErrorCode code, string message, bool notifyProgress = true)
            {
                // onFailure runs before the progress callback, so a handler sees the error code
                // before any Failed status.
                onFailure?.Invoke(code);
                if (notifyProgress)
                {
                    updateProgress?.Invoke(ProgressStatus.Failed, 0, message);
                }

                return false;
            }

            // Package layout under this root: command.json at the top, the schedule JSON under
            // program/<schedule name>, and copied media under media.
            var packagePath = ImportExportShared.GetExportPath(selectPath, "");
            var commandFilePath = Path.Combine(packagePath, "command.json");

            // The reset happens before anything else reads the command file, so the later steps
            // see the reset state.
            if (resetCommandFile)
            {
                CommandJsonMergeHelper.ResetCommandFile(commandFilePath);
            }

            IsExsitProgram(scheduleModel.Name, commandFilePath);

            // 获取数据
            if (!NormalSingleton<ScheduleListService>.Instance.GetPlaylistByScheduleModel(scheduleModel, deviceModel, out var playlistDataLists) ||
                playlistDataLists == null)
            {
                // A false return and a null list are both treated as a missing program, and
                // nothing has been written to the package yet.
                NLogHelper.LogError("GetPlaylistByScheduleModel empty");
                return SetExportFailure(ExportErrorCode.ProgramMissing, ResourceDictionaryManager.GetResource("Program_Import_Failed_ProgramNotExist"));
            }

            // One rasterizer serves every playlist. Each playlist is serialized to JSON,
            // rasterized, deserialized, and put back in the list at the same index only when
            // deserialization gives a non-null result.
            var aiBeautifyRasterizer = new AiBeautifyRasterizer();
            for (var i = 0; i < playlistDataLists.Count; i++)
            {
                try
                {
                    // Cancellation is checked before each playlist. Because
                    // OperationCanceledException is rethrown below, cancellation here leaves
                    // ExportSchedule as an exception instead of a false return; any other
                    // exception keeps the original playlist.
                    cancellationToken.ThrowIfCancellationRequested();
                    var rasterizedJson =
                        aiBeautifyRasterizer.RasterizePlayListJson(
                            JsonConvert.SerializeObject(playlistDataLists[i]),
                            cancellationToken);
                    var rasterizedPlayList = JsonConvert.DeserializeObject<PlayListData>(rasterizedJson);
                    if (rasterizedPlayList != null)
                    {
                        playlistDataLists[i] = rasterizedPlayList;
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // 回退原稿导出，保证 AI 美化不可用/失败不影响排期主流程
                    NLogHelper.LogWarn(
                        LogModuleType.Program,
                        $"排期导出 Rasterize 失败按原稿导出 schedule={scheduleModel.Name} pl={playlistDataLists[i].Uuid} err={ex.Message}");
                }
            }

            // 播放模式：转码
            if (isPlay)
            {
                // The linked source ties transcoding to the caller's token, and the finally block
                // disposes it on every exit, including the early failure returns.
                var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                try
                {
                    // 转码进度上报
                    PublishPreprocessCallback? preprocessCallback = null;
                    if (updateProgress != null)
                    {
                        // The transcoding callback exists only when updateProgress is set; it maps
                        // the preprocess progress value through PublishPreprocessProgressMapper
                        // before reporting it as Transcoding.
                        preprocessCallback = p =>
                        {
                            updateProgress(
                                ProgressStatus.Transcoding,
                                PublishPreprocessProgressMapper.ToUdishTranscodingInternal(p), "");
                        };
                    }

                    var overspecManager = new OverspecManager();
                    // Picture conversion runs before video conversion, matching the order
                    // EvaluateUDiskPreprocessNeed requires.
                    overspecManager.PicTranscodingProtocolConversion(playlistDataLists);
                    var overspecMessage = string.Empty;
                    var overspecCode = overspecManager.VideoTranscodingProtocolConversion(
                        playlistDataLists, deviceModel, linkedTokenSource, preprocessCallback, ref overspecMessage);
                    // An explicit Cancel code ends the export quietly: the Cancel code goes to
                    // onFailure, with no Failed progress update.
                    if (overspecCode == OverspecManager.OverSpecCode.Cancel)
                    {
                        NLogHelper.LogInfo(
                            $"ExportSchedule VideoTranscodingProtocolConversion canceled: code={overspecCode}, msg={overspecMessage}");
                        return SetExportFailure(
                            ExportErrorCode.Cancel,
                            overspecMessage,
                            false);
                    }

                    if (overspecCode != OverspecManager.OverSpecCode.OK)
                    {
                        // A non-OK code while the token is cancelled is also treated as a cancel,
                        // so a failure caused by cancelling is not shown as a transcoding error.
                        if (linkedTokenSource.IsCancellationRequested)
                        {
                            NLogHelper.LogInfo(
                                $"ExportSchedule VideoTranscodingProtocolConversion canceled: code={overspecCode}, msg={overspecMessage}");
                            return SetExportFailure(
                                ExportErrorCode.Cancel,
                                overspecMessage,
                                false);
                        }

                        NLogHelper.LogError(
                            $"ExportSchedule VideoTranscodingProtocolConversion failed: {overspecMessage}");
                        return SetExportFailure(
                            ExportErrorCode.TranscodeFailed,
                            overspecMessage);
                    }

                    // File sizes are refreshed after transcoding so the schedule total below
                    // reflects the converted files. That total becomes Size in the command file;
                    // outside play mode FileSize is not recomputed here.
                    OverspecManager.RefreshPlayListFileSizesAfterTranscoding(playlistDataLists);

                    scheduleModel.FileSize = playlistDataLists.Sum(p => p.GetOwnFileSize(p));

                    // 缓启动等与转码同路径（内部仍会按 GetOverSpecTaskList 逐文件转码，转码已做则 CheckFileOverSpec 通常跳过）
                    var convertToProtocolFactory = ConvertProtocolFactory.CreateProtocolConvert();
                    foreach (var playListData in playlistDataLists)
                    {
                        // Point-to-point conversion runs for each playlist in list order and uses
                        // the same linked token as transcoding.
                        convertToProtocolFactory.PointToPointConverter(playListData, deviceModel,
                            linkedTokenSource.Token);
                    }
                }
                finally
                {
                    linkedTokenSource?.Dispose();
                }
            }

            // Both values are filled by CreateScheduleJsonFile through ref: mediaList drives
            // CopyMediaFile, and the MD5 becomes the program identifier in the command file.
            var mediaList = new List<DesUnit>();
            var jsonFileMd5 = string.Empty;

            // 创建Json文件
            if (!CreateScheduleJsonFile(scheduleModel, isPlay, deviceModel, playlistDataLists, packagePath, ref mediaList, ref jsonFileMd5))
            {
                NLogHelper.LogError("ExportPlayList CreatePlaylistJsonFile failed");
                return SetExportFailure(ExportErrorCode.ProtocolFailed, ResourceDictionaryManager.GetResource("Program_Export_Failed"));
            }

            // In play mode the protocol stage reports the fixed local value 5. Otherwise the value
            // comes from ImportExportShared.CalculateOverallProgress for the ProtocolProcessing
            // stage at 100 percent.
            updateProgress?.Invoke(ProgressStatus.ProtocolProcessing, isPlay
                ? UDiskExportProtocolLocalProgress
                : (int)ImportExportShared.CalculateOverallProgress(ProgressStatus.ProtocolProcessing, 100), "");


            // Starts as Unknown; CopyMediaFile assigns a specific code on each of its failure
            // paths.
            var exportErrorCode = ExportErrorCode.Unknown;
            // 拷贝媒体文件
            if (!CopyMediaFile(packagePath, mediaList, ref exportErrorCode, updateProgress, cancellationToken, isPlay))
            {
                NLogHelper.LogError("ExportPlayList CopyMediaFile failed");
                var mediaError = GetExportErrorString(exportErrorCode);
                // Only a play-mode cancel is silent. A cancel outside play mode still reports
                // Failed, with the cancel text from GetExportErrorString.
                return isPlay && exportErrorCode == ExportErrorCode.Cancel
                    ? SetExportFailure(exportErrorCode, mediaError, false)
                    : SetExportFailure(exportErrorCode, mediaError);
            }

// Marks the end of media copying: 95 on the play-mode local scale, 100 otherwise.
updateProgress?.Invoke(ProgressStatus.MediaCopy, isPlay ? UDiskExportMediaCopyEndLocalProgress : 100, "");

            // 导出命令文件
            if (!ExportCommandFile(scheduleModel, jsonFileMd5, commandFilePath, isPlay))
            {
                // The schedule JSON and media have already been written at this point; only the
                // command entry is missing.
                NLogHelper.LogError("ExportSchedule ExportCommandFile failed");
                return SetExportFailure(ExportErrorCode.CommandWriteFailed, ResourceDictionaryManager.GetResource("Program_Export_Failed"));
            }

            // Finish at 100 is sent only after every step has succeeded.
            updateProgress?.Invoke(ProgressStatus.Finish, 100, "");

            return true;
        }

        /// <summary>
        /// 获取导出错误提示
        /// </summary>
        /// <param name="errorCode"></param>
        /// <returns></returns>
        public static string GetExportErrorString(ExportErrorCode errorCode)
        {
            // Only SpaceNotEnough and Cancel have their own text; every other code, including
            // Unknown, maps to the generic export failure message.
            switch (errorCode)
            {
                case ExportErrorCode.SpaceNotEnough:
                    return ResourceDictionaryManager.GetResource("Program_Export_Failed_NotEnoughSpace");

                case ExportErrorCode.Cancel:
                    return ResourceDictionaryManager.GetResource("Program_Export_Failed_Cancel");

                default:
                    return ResourceDictionaryManager.GetResource("Program_Export_Failed");
            }
        }

        /// <summary>
        /// 创建排期Json文件
        /// </summary>
        /// <param name="scheduleModel"></param>
        /// <param name="playListDataLists"></param>
        /// <param name="mediaList"></param>
        /// <param name="jsonFileMd5"></param>
        /// <returns></returns>
        private static bool CreateScheduleJsonFile(ScheduleData scheduleModel, bool isPlay, DeviceModel deviceModel, List<PlayListData> playListDataLists, string exportRootPath, ref List<DesUnit> mediaList, ref string jsonFileMd5)
        {
            //生成播放节目单文件
            var filePath = Path.Combine(exportRootPath, "program", scheduleModel.Name);
            // ToJson builds the protocol object and adds each media file it references to
            // mediaList; a null result stops the export before any file is written.
            var convertJsonFile = new ConvertToJsonFile();

            var planlistData = ConvertProtocolFactory.CreateProtocolConvert().ToJson(scheduleModel, deviceModel,
                    playListDataLists, ref mediaList, null, null, isPlay);
            if (planlistData == null)
            {
                NLogHelper.LogError("CreateScheduleJsonFile planlistData == null");
                return false;
            }

            // The path returned by the writer, not filePath, is hashed, so the MD5 matches the
            // file actually written.
            var scheduleJsonFileFullPath = convertJsonFile.ExportConvertProtocolToFile(planlistData, filePath);

            // This MD5 becomes the program Identifier in ExportCommandFile; if it comes back
            // empty, that method falls back to the schedule Uuid.
            jsonFileMd5 = FileManager.GetMD5WithFilePath(scheduleJsonFileFullPath, false);
            return true;
        }

        /// <summary>
        /// 拷贝媒体文件
        /// </summary>
        /// <param name="exportRootPath"></param>
        /// <param name="mediaList"></param>
        /// <returns></returns>
        private static bool CopyMediaFile(string exportRootPath, List<DesUnit>? mediaList, ref ExportErrorCode errorCode, Action<ProgressStatus, int, string> updateProgress, CancellationToken cancellationToken, bool isPlay = false)
        {
            // With no media, the stage milestone is reported at once and the method succeeds, so
            // the export still goes on to the command file.
            if (mediaList == null || mediaList.Count == 0)
            {
                // 文件列表为空时，该阶段里程碑直接完成（需求文档表格2-多节目）
                var emptyMediaProgress = isPlay ? UDiskExportMediaCopyEndLocalProgress : (int)ImportExportShared.CalculateOverallProgress(ProgressStatus.MediaCopy, 100);
                updateProgress?.Invoke(ProgressStatus.MediaCopy, emptyMediaProgress, "");
                return true;
            }

            //拷贝媒体文件到指定路径下
            var mediaFilePathFullPath = Path.Combine(exportRootPath, "media");
            var numberToCopy = mediaList.Count;

            // 计算每个文件的进度百分比
            var totalProgress = isPlay ? (double)UDiskExportMediaCopySpanLocalProgress : 94d;
            var progressStart = isPlay ? (double)UDiskExportMediaCopyStartLocalProgress : 5d;
            // The count is always positive here because of the early return above.
            var progressPerFile = numberToCopy > 0 ? totalProgress / numberToCopy : 0;

            for (var i = 0; i < numberToCopy; i++)
            {
                // 检查是否已取消
                if (cancellationToken.IsCancellationRequested)
                {
                    errorCode = ExportErrorCode.Cancel;
                    return false;
                }

                var desUnit = mediaList[i];
                // A missing source file stops the whole copy, and ClassifyUnavailableSource picks
                // the error code from the source path.
                if (!File.Exists(desUnit.Url))
                {
                    NLogHelper.LogError("desUnit.Url not exist Url=" + desUnit.Url);
                    errorCode = ImportExportShared.ClassifyUnavailableSource(desUnit.Url);
                    return false;
                }

                var sourceMediaPath = desUnit.Url;
                var desMediaPath = Path.Combine(mediaFilePathFullPath, desUnit.FileName);
                long fileSize;
                // 检查空间是否足够
                if (!ImportExportShared.CheckSourceFileValid(sourceMediaPath, out fileSize))
                {
                    NLogHelper.LogError("CheckSourceFileValid failed，sourceFile=" + sourceMediaPath);
                    errorCode = ImportExportShared.ClassifyUnavailableSource(sourceMediaPath);
                    return false;
                }

                if (!ImportExportShared.CheckTargetSpaceEnough(desMediaPath, fileSize))
                {
                    NLogHelper.LogError("CheckTargetSpaceEnough failed，destFile=" + desMediaPath);
                    errorCode = ExportErrorCode.SpaceNotEnough;
                    return false;
                }

                // Thumbnails are always copied. Other files may be skipped, but progress still
                // moves to the end of that file's slot so the bar keeps advancing.
                if (desUnit.Type != "Thumbnail" &&
                    ImportExportShared.ShouldSkipMediaCopy(sourceMediaPath, desMediaPath))
                {
                    var skippedProgress = (int)(progressStart + (i + 1) * progressPerFile);
                    updateProgress?.Invoke(ProgressStatus.MediaCopy, skippedProgress, "");
                    continue;
                }

                var result = ImportExportShared.CopyFileToDesPath(sourceMediaPath, desMediaPath,
                    fileCopyProgress =>
                    {
                        // fileCopyProgress is treated as a percentage of the current file and
                        // scaled into that file's share of the span, starting from the progress of
                        // the files before it.
                        var currentFileProgress = (fileCopyProgress / 100) * progressPerFile;
                        var overallProgress = (int)(progressStart + (i * progressPerFile) + currentFileProgress);
                        updateProgress?.Invoke(ProgressStatus.MediaCopy,
                            overallProgress, "");
                    }, cancellationToken);
                // Files copied before a failure stay in the media folder.
                if (result == ResultStatus.Failed)
                {
                    NLogHelper.LogError("CopyFileToDesPath failed");
                    errorCode = ExportErrorCode.CopyFailed;
                    return false;
                }

                if (result == ResultStatus.Canceled)
                {
                    NLogHelper.LogInfo("CopyFileToDesPath Canceled");
                    errorCode = ExportErrorCode.Cancel;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 导出命令文件
        /// </summary>
        /// <param name="scheduleData"></param>
        /// <param name="identifier"></param>
        private static bool ExportCommandFile(ScheduleData scheduleData, string identifier, string commandFilePath, bool isPlay)
        {
            // Every exported program points to the same fixed thumbnail file name.
            const string exportThumbnailName = "ScheduleThumb.png";

            // A blank MD5 falls back to the schedule Uuid, so the Identifier is never empty.
            if (string.IsNullOrWhiteSpace(identifier))
            {
                identifier = scheduleData.Uuid.ToString();
            }

            // 构造要写入的节目信息
            var programInfo = new ProgramInfo()
            {
                Name = scheduleData.Name,
                Identifier = identifier,
                IsPlay = false,
                IsImport = true,
                Size = scheduleData.FileSize,
                Url = scheduleData.Name,
                ThumbnailName = exportThumbnailName,
                Version = "2.0"
            };

            // 播放模式：覆盖整个命令文件
            if (isPlay)
            {
                // The model starts empty, so in play mode the saved command file holds only this
                // program and replaces whatever the file held before.
                var usbProgramJsonModel = new USBProgramJsonModel();
                var existingProgram = usbProgramJsonModel.ProgramInfos
                    .FirstOrDefault(x => x.Name == scheduleData.Name);
                if (existingProgram != null)
                {
                    usbProgramJsonModel.ProgramInfos.Remove(existingProgram);
                }
                usbProgramJsonModel.ProgramInfos.Add(programInfo);
                // The isPlay flag is passed on to the save helper. The incremental path below
                // updates only this program's entry in the existing file.
                return CommandJsonMergeHelper.SaveJsonFile(usbProgramJsonModel, commandFilePath, isPlay);
            }

            // 增量模式：使用合并器，仅更新当前节目
            return CommandJsonMergeHelper.UpsertProgramInfo(commandFilePath, programInfo);
        }

        /// <summary>
        /// 设置U盘播放命令文件
        /// </summary>
        /// <param name="commandFilePath"></param>
        /// <param name="playmode"></param>
        /// <param name="copymode"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static bool SetUDiskPlayCommandFile(string commandFilePath, bool playmode, bool copymode, string? password)
        {
            // A missing or unreadable command file returns false without writing anything.
            if (!File.Exists(commandFilePath))
            {
                return false;
            }

            var usbProgramJsonModel = GetJsonFileData(commandFilePath);
            if (usbProgramJsonModel == null)
            {
                return false;
            }

            // 解决导出后写卡播放和拷贝，startstore标志异常问题
            var isImport = false;
            var isOverride = false;
            // When playmode is false, IsImport and IsOverride are both false. When playmode is
            // true, IsImport is true and IsOverride follows copymode.
            if (playmode == false)
            {
                isImport = false;
                isOverride = false;
            }
            else
            {
                isImport = true;
                isOverride = copymode;
            }

            foreach (var programInfo in usbProgramJsonModel.ProgramInfos)
            {
                // Every program entry is marked IsPlay, replacing the false value written by
                // ExportCommandFile.
                programInfo.IsPlay = true;
                programInfo.IsImport = isImport;
                programInfo.IsOverride = isOverride;
            }

            // A null password adds no credentials. Any non-null value, even an empty one, adds an
            // admin entry, and repeated calls append more entries.
            if (password != null)
            {
                var authenticUserInfo = new AuthenticUserInfo
                {
                    PassWord = password,
                    UserName = "admin"
                };
                usbProgramJsonModel.AuthenticUserInfos.Add(authenticUserInfo);
            }

            // Like the play-mode export, this saves the file with the play flag set to true.
            return CommandJsonMergeHelper.SaveJsonFile(usbProgramJsonModel, commandFilePath, true);
        }

        /// <summary>
        /// 判断命令文件中是否已存在该节目
        /// </summary>
        /// <param name="name"></param>
        /// <param name="commandFilePath"></param>
        private static bool IsExsitProgram(string? name, string commandFilePath)
        {
            // A missing file, an unreadable file or a file without a program list counts as not
            // present.
            if (!File.Exists(commandFilePath))
            {
                return false;
            }

            var usbProgramJsonModel = FileManager.ObjectFromFileByBase64<USBProgramJsonModel>(commandFilePath);
            if (usbProgramJsonModel == null || usbProgramJsonModel.ProgramInfos == null)
            {
                return false;
            }

            // Names are compared exactly with ==, so a null name matches only entries whose Name
            // is null.
            return usbProgramJsonModel.ProgramInfos.FirstOrDefault(x => x.Name == name) != null;
        }

        /// <summary>
        /// 获取命令文件信息
        /// </summary>
        /// <param name="commandFilePath"></param>
        /// <returns></returns>
        private static USBProgramJsonModel? GetJsonFileData(string commandFilePath)
        {
            // Reads the command file with the same Base64 reader as IsExsitProgram; callers treat
            // a null result as a failure.
            return FileManager.ObjectFromFileByBase64<USBProgramJsonModel>(commandFilePath);
        }

        #endregion
    }
