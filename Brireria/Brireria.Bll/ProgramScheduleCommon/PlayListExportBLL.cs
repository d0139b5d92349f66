/*
 * Exports one playlist into a chosen folder in the USB program layout. ExportPlayList runs the
 * steps in a fixed order: optional transcoding (play mode only), writing playlist0.json under
 * program/{name}, copying the media it listed, then writing command.json last. mediaList and the
 * MD5 of playlist0.json flow from the JSON step into the copy and command steps, so those steps
 * cannot be reordered. Progress goes through one updateProgress callback, and every failure
 * returns through the local Fail helper. SetUDiskPlayCommandFile later rewrites the play, import
 * and override flags on an existing command.json.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.Convert;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.USBProgram;
using Brireria.Core.Program.Overspec;
using Brireria.Core.Program.Publish;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Brireria.Bll.ProgramScheduleCommon
{
    /// <summary>
    /// Holds no state; every member is static and each call builds its own managers and converters.
    /// </summary>
    public class PlayListExportBLL
    {
        /// <summary>
        /// Play mode uses a local 0–100 bar: the protocol step reports 5, and media copy runs from
        /// 5 to 95 (start 5 plus span 90).
        /// </summary>
        private const int UDiskExportProtocolLocalProgress = 5;
        private const int UDiskExportMediaCopyStartLocalProgress = 5;
        private const int UDiskExportMediaCopyEndLocalProgress = 95;
        private const int UDiskExportMediaCopySpanLocalProgress = 90;

        /// <summary>
        /// UDish 预处理评估：复用 OverspecManager，与 P2P 导出/发布前处理保持一致。
        /// </summary>
        public static UDiskPreprocessNeed EvaluateUDiskPreprocessNeed(PlayListData playlistData, DeviceModel deviceModel)
        {
            // Wraps the single playlist in a one-item list so the same multi-playlist evaluation
            // used elsewhere can be reused.
            var mgr = new OverspecManager();
            return mgr.EvaluateUDiskPreprocessNeed(new List<PlayListData> { playlistData }, deviceModel);
        }

        /// <summary>
        /// Returns true only when every step succeeds. isPlay selects the transcoding path and the
        /// local progress scale. onFailure receives the error code on every failure path.
        /// </summary>
        public static bool ExportPlayList(PlayListData playlistData, DeviceModel deviceModel, string selectPath, bool isPlay, Action<ProgressStatus, int, string> updateProgress, CancellationToken cancellationToken, bool resetCommandFile = false, Action<ExportErrorCode> onFailure = null)
        {
            // command.json sits at the export root, while playlist files go under program/{name}
            // below it.
            string exportRootPath = ImportExportShared.GetExportPath(selectPath, "");
            string commandFilePath = Path.Combine(exportRootPath, "command.json");

            // Clearing happens before anything is read or written, so the later upsert starts from
            // an empty command file.
            if (resetCommandFile)
            {
                CommandJsonMergeHelper.ResetCommandFile(commandFilePath);
            }

            IsExsitProgram(playlistData.Name, commandFilePath);

            if (isPlay)
            {
                // The linked source lets the caller's token cancel transcoding. The using
                // declaration disposes it when the play branch exits.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                try
                {
                    // For UDISK play, align progress with transcoding-only phase
                    PublishPreprocessCallback overspecProgress = null;
                    if (updateProgress != null)
                    {
                        // Maps each preprocess report to the play-mode bar and forwards it as
                        // Transcoding. The callback is left null when there is no progress sink.
                        overspecProgress = pr =>
                        {
                            int once = PublishPreprocessProgressMapper.ToUdishTranscodingInternal(pr);
                            Brireria.Base.Log.NLogHelper.LogDebug($"[MediaTransform] udish progress phase={pr.Phase}, unified={pr.UnifiedProgress}%, barPct={once}%", nameof(ExportPlayList));
                            updateProgress(ProgressStatus.Transcoding, once, "");
                        };
                    }
                    var overspecManager = new OverspecManager();
                    // Picture conversion runs before video transcoding on the same one-item list.
                    overspecManager.PicTranscodingProtocolConversion(new List<PlayListData> { playlistData });

                    string overspecErrorMsg = string.Empty;
                    // The ref message is filled by the manager and is passed on to Fail as the
                    // user-facing text.
                    var overspecResult = overspecManager.VideoTranscodingProtocolConversion(
                        new List<PlayListData> { playlistData },
                        deviceModel,
                        cts,
                        overspecProgress,
                        ref overspecErrorMsg
                    );

                    switch (overspecResult)
                    {
                        // NoSelection is treated as a user cancel, so the caller is not sent a
                        // Failed progress state.
                        case OverspecManager.OverSpecCode.NoSelection:
                            Brireria.Base.Log.NLogHelper.LogInfo($"ExportPlayList VideoTranscodingProtocolConversion canceled: code={overspecResult}, msg={overspecErrorMsg}");
                            return Fail(ExportErrorCode.Cancel, overspecErrorMsg, notifyProgress: false);
                        case OverspecManager.OverSpecCode.Success:
                            // File sizes are refreshed before the copy so that OwnFileSize, which
                            // later becomes Size in command.json, reflects the transcoded files.
                            OverspecManager.RefreshPlayListFileSizesAfterTranscoding(new List<PlayListData> { playlistData });
                            // 拷贝转换后的文件到播放列表路径
                            ConvertProtocolFactory.CreateProtocolConvert(ProtocolType.Unknown)
                                .PointToPointConverter(playlistData, deviceModel, cts.Token);
                            break;
                        case OverspecManager.OverSpecCode.NoCheck:
                        default:
                            // For NoCheck or any other code, a requested cancellation is reported
                            // as Cancel rather than TranscodeFailed.
                            if (cts.IsCancellationRequested)
                            {
                                Brireria.Base.Log.NLogHelper.LogInfo($"ExportPlayList VideoTranscodingProtocolConversion canceled: code={overspecResult}, msg={overspecErrorMsg}");
                                return Fail(ExportErrorCode.Cancel, overspecErrorMsg, notifyProgress: false);
                            }

                            Brireria.Base.Log.NLogHelper.LogError($"ExportPlayList VideoTranscodingProtocolConversion failed: {overspecErrorMsg}");
                            return Fail(ExportErrorCode.TranscodeFailed, overspecErrorMsg);
                    }
                    
                }
                catch (OperationCanceledException)
                {
                    // Cancellation thrown from transcoding is silent, while any other exception
                    // below reports TranscodeFailed with the generic export text.
                    Brireria.Base.Log.NLogHelper.LogInfo($"ExportPlayList overspec/transcode canceled by token");
                    return Fail(ExportErrorCode.Cancel, string.Empty, notifyProgress: false);
                }
                catch (Exception ex)
                {
                    Brireria.Base.Log.NLogHelper.LogError($"ExportPlayList overspec/transcode exception: {ex.Message}", ex);
                    return Fail(ExportErrorCode.TranscodeFailed, ResourceDictionaryManager.GetResource("Program_Export_Failed"));
                }
            }
            
            // Both values are filled by CreatePlaylistJsonFile: the media list drives the copy,
            // and the MD5 becomes the command identifier.
            var mediaList = new List<DesUnit>();
            string jsonFileMd5 = string.Empty;
            if (!CreatePlaylistJsonFile(playlistData, deviceModel, exportRootPath, isPlay, ref mediaList, ref jsonFileMd5))
            {
                Brireria.Base.Log.NLogHelper.LogError($"ExportPlayList CreatePlaylistJsonFile failed");
                return Fail(ExportErrorCode.ProtocolFailed, ResourceDictionaryManager.GetResource("Program_Export_Failed"));
            }

            // Outside play mode, the value comes from ImportExportShared's overall mapping for a
            // completed protocol phase.
            updateProgress?.Invoke(ProgressStatus.ProtocolProcessing, isPlay ? UDiskExportProtocolLocalProgress : (int)ImportExportShared.CalculateOverallProgress(ProgressStatus.ProtocolProcessing, 100d), "");

            var copyErrorCode = ExportErrorCode.Unknown;
            // E2待导出目录导入播放模式 {待导出目录}/program/{计划名}/playlist0.json + 媒体
            string programPath = Path.Combine(exportRootPath, "program", playlistData.Name);
            if (!CopyMediaFile(exportRootPath, mediaList, ref copyErrorCode, updateProgress, cancellationToken, programPath, isPlay))
            {
                Brireria.Base.Log.NLogHelper.LogError($"ExportPlayList CopyMediaFile failed");
                string copyErrorString = GetExportErrorString(copyErrorCode);
                
                // A play-mode cancel stays silent. Outside play mode a cancel still reports Failed
                // with the cancel text.
                if (isPlay && copyErrorCode == ExportErrorCode.Cancel)
                {
                    return Fail(copyErrorCode, copyErrorString, notifyProgress: false);
                }
                return Fail(copyErrorCode, copyErrorString);
            }

            updateProgress?.Invoke(ProgressStatus.MediaCopy, isPlay ? UDiskExportMediaCopyEndLocalProgress : 100, "");

            // 写入命令文件前先确认缩略图已进入 program 子目录
            var thumbName = mediaList.FirstOrDefault(x => x.Type == "Thumbnail")?.FileName;
            if (string.IsNullOrEmpty(thumbName))
            {
                Brireria.Base.Log.NLogHelper.LogError($"thumbnail is null");
                return Fail(ExportErrorCode.ThumbnailMissing, ResourceDictionaryManager.GetResource("Program_Export_Failed"), notifyProgress: !isPlay);
            }

            // The command entry is written only after the playlist and all media are in place, so
            // it never points at a partial export.
            if (!ExportCommandFile(playlistData, jsonFileMd5, commandFilePath, thumbName, isPlay))
            {
                Brireria.Base.Log.NLogHelper.LogError($"ExportPlayList ExportCommandFile failed");
                return Fail(ExportErrorCode.CommandWriteFailed, ResourceDictionaryManager.GetResource("Program_Export_Failed"));
            }

            updateProgress?.Invoke(ProgressStatus.Finish, 100, "");

            return true;

            // 统一的失败返回方法
            bool Fail(ExportErrorCode code, string message = null, bool notifyProgress = true)
            {
                onFailure?.Invoke(code);
                if (notifyProgress)
                {
                    // 统一错误语义：失败状态下进度统一归零，并透传错误文案
                    updateProgress?.Invoke(ProgressStatus.Failed, 0, message);
                }
                return false;
            }
        }

        /// <summary>
        /// 获取导出错误文案
        /// </summary>
        public static string GetExportErrorString(ExportErrorCode errorCode)
        {
            // Only SpaceNotEnough and Cancel get specific text; every other code maps to the
            // generic export-failed resource.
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
        /// Fills mediaList through ToJson, writes the result into program/{name}, appends the
        /// thumbnails, and hashes playlist0.json from that folder. It returns false only when
        /// ToJson yields null.
        /// </summary>
        private static bool CreatePlaylistJsonFile(PlayListData playlistData, DeviceModel deviceModel, string exportRootPath, bool isUDiskPlay, ref List<DesUnit> mediaList, ref string jsonFileMd5)
        {
            // 媒体与缩略图与 playlist0.json 同属计划目录 program/{name}/
            string playlistAndMediaPath = Path.Combine(exportRootPath, "program", playlistData.Name);
            var convert = new ConvertToJsonFile();
            var convertProtocol = ConvertProtocolFactory.CreateProtocolConvert(ProtocolType.Unknown);
            var thumbnailList = new List<brireria.Core.Device.Model.Publish.FileInfo>();

            // isUDiskPlay is passed in two argument positions, negated in one of them. Thumbnails
            // are collected separately in thumbnailList.
            var planlistData = convertProtocol.ToJson(playlistData, deviceModel, ref mediaList, null, thumbnailList, !isUDiskPlay, false, isUDiskPlay);
            if (planlistData == null)
            {
                Brireria.Base.Log.NLogHelper.LogError($"ExportPlayList planlistData == null");
                return false;
            }

            convert.ExportConvertProtocolToFile(planlistData, playlistAndMediaPath);

            // Thumbnails are tagged with Type "Thumbnail", which the copy step uses to route them
            // to the program folder and to exempt them from skipping.
            mediaList.AddRange(thumbnailList.Select(x => new DesUnit
            {
                Type = "Thumbnail",
                Url = x.Path,
                FileName = x.Name
            }));

            string jsonFilePath = Path.Combine(playlistAndMediaPath, "playlist0.json");
            // The hash of the written playlist0.json becomes the program identifier in
            // command.json.
            jsonFileMd5 = FileManager.GetMD5WithFilePath(jsonFilePath);
            return true;
        }

        /// <summary>
        /// Copies each entry in order and stops at the first problem, setting errorCode to say why.
        /// An empty or null list counts as success and reports the end-of-copy progress.
        /// </summary>
        private static bool CopyMediaFile(string exportRootPath, List<DesUnit> mediaList, ref ExportErrorCode errorCode, Action<ProgressStatus, int, string> updateProgress, CancellationToken cancellationToken, string programPath, bool isPlay = false)
        {
            if (mediaList == null || mediaList.Count == 0)
            {
                int progress = isPlay ? UDiskExportMediaCopyEndLocalProgress : (int)ImportExportShared.CalculateOverallProgress(ProgressStatus.MediaCopy, 100d);
                updateProgress?.Invoke(ProgressStatus.MediaCopy, progress, "");
                return true;
            }
            // 本地导出：媒体集中在导出目录的 media 下
            string mediaPath = Path.Combine(exportRootPath, "media");
            int totalFiles = mediaList.Count;
            // Outside play mode, copy progress runs from 5 to 99 (start 5 plus span 94). Example
            // in play mode: 4 files give 22.5 per file.
            double progressRange = isPlay ? (double)UDiskExportMediaCopySpanLocalProgress : 94;
            double progressStart = isPlay ? UDiskExportMediaCopyStartLocalProgress : 5;
            double progressPerFile = totalFiles > 0 ? progressRange / totalFiles : 0;

            for (int i = 0; i < totalFiles; i++)
            {
                // 播放模式下必须优先遵守 cancellationToken，避免宿主发起播放后无法停止当前导出。
                if (cancellationToken.IsCancellationRequested)
                {
                    errorCode = ExportErrorCode.Cancel;
                    return false;
                }

                var desUnit = mediaList[i];
                if (!File.Exists(desUnit.Url))
                {
                    Brireria.Base.Log.NLogHelper.LogError($"desUnit.Url not exist Url={desUnit.Url}");
                    // The error code for a missing source is chosen by ImportExportShared from the
                    // path, not fixed here.
                    errorCode = ImportExportShared.ClassifyUnavailableSource(desUnit.Url);
                    return false;
                }

                if (desUnit.Type == MediaTypeEnum.Live.ToString())
                {
                    // Live entries take their target name from the source path, overwriting the
                    // FileName the JSON step gave them.
                    desUnit.FileName = System.IO.Path.GetFileName(desUnit.Url);
                }

                string fileName = desUnit.FileName;
                string sourceFile = desUnit.Url;
                // Thumbnails go to the program folder; all other media go to the shared media
                // folder under the export root.
                string destFile = Path.Combine(desUnit.Type == "Thumbnail" ? programPath : mediaPath, fileName);

                if (!ImportExportShared.CheckSourceFileValid(sourceFile, out long fileSize))
                {
                    Brireria.Base.Log.NLogHelper.LogError($"CheckSourceFileValid failed，sourceFile={sourceFile}");
                    errorCode = ImportExportShared.ClassifyUnavailableSource(sourceFile);
                    return false;
                }

                // Free space is checked per file against that file's size only, not against the
                // total of the remaining files.
                if (!ImportExportShared.CheckTargetSpaceEnough(destFile, fileSize))
                {
                    Brireria.Base.Log.NLogHelper.LogError($"CheckTargetSpaceEnough failed，destFile={destFile}");
                    errorCode = ExportErrorCode.SpaceNotEnough;
                    return false;
                }

                // 二次导出：目标已存在且表/MD5 一致则整文件跳过
                if (desUnit.Type != "Thumbnail"
                    && ImportExportShared.ShouldSkipMediaCopy(sourceFile, destFile))
                {
                    int skipProgress = (int)(progressStart + (i + 1) * progressPerFile);
                    updateProgress?.Invoke(ProgressStatus.MediaCopy, skipProgress, "");
                    continue;
                }

                var result = ImportExportShared.CopyFileToDesPath(
                    sourceFile,
                    destFile,
                    (fileCopyProgress) =>
                    {
                        // Example in play mode with 4 files: index 1 at 50% gives 5 + 22.5 + 11.25
                        // = 38.75, reported as 38.
                        double currentFileProgress = (fileCopyProgress / 100.0) * progressPerFile;
                        int currentProgress = (int)(progressStart + (i * progressPerFile) + currentFileProgress);
                        updateProgress?.Invoke(ProgressStatus.MediaCopy, currentProgress, "");
                    },
                    cancellationToken
                );

                // Failed maps to CopyFailed and Canceled to Cancel; any other result moves on to
                // the next file.
                if (result == ResultStatus.Failed)
                {
                    Brireria.Base.Log.NLogHelper.LogError($"CopyFileToDesPath failed");
                    errorCode = ExportErrorCode.CopyFailed;
                    return false;
                }
                if (result == ResultStatus.Canceled)
                {
                    Brireria.Base.Log.NLogHelper.LogInfo($"CopyFileToDesPath Canceled");
                    errorCode = ExportErrorCode.Cancel;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Falls back to the playlist Uuid when the MD5 identifier is blank. The entry is built
        /// with IsPlay false and IsImport true, and Url is set to the playlist name.
        /// </summary>
        private static bool ExportCommandFile(PlayListData palylistData, string identifier, string commandFilePath, string thumbName, bool isPlay)
        {
            if (string.IsNullOrWhiteSpace(identifier))
            {
                identifier = palylistData.Uuid.ToString();
            }
            var program = new ProgramInfo()
            {
                Name = palylistData.Name,
                Identifier = identifier,
                IsPlay = false,
                IsImport = true,
                Size = System.Convert.ToInt64(palylistData.OwnFileSize),
                Url = palylistData.Name,
                ThumbnailName = thumbName,
                Version = "1.0"
            };

            if (isPlay)
            {
                // 立即播放模式：写入独立 command.json（与资源管理隔离）
                var commandDataImmediate = new USBProgramJsonModel();
                var existingProgram = commandDataImmediate.ProgramInfos.FirstOrDefault(x => x.Name == palylistData.Name);
                if (existingProgram != null)
                {
                    commandDataImmediate.ProgramInfos.Remove(existingProgram);
                }
                commandDataImmediate.ProgramInfos.Add(program);
                return CommandJsonMergeHelper.SaveJsonFile(commandDataImmediate, commandFilePath, addBom: true);
            }

            // 资源管理模式：合并上下文 command.json 并设置播放/导入/覆盖位
            return CommandJsonMergeHelper.UpsertProgramInfo(commandFilePath, program, applyBootAndContentOnPlayListChange: false);
        }

        /// <summary>
        /// 设置自动播放命令文件
        /// </summary>
        public static bool SetUDiskPlayCommandFile(string commandFilePath, bool playmode, bool copymode, string password)
        {
            // Returns false when the file is absent or cannot be read into a model; nothing is
            // written in either case.
            if (!File.Exists(commandFilePath))
                return false;
            var command = GetJsonFileData(commandFilePath);
            if (command == null)
            {
                return false;
            }
            
            bool isImport;
            bool isOverride;
            // With playmode off, import and override are both cleared. With it on, import is set
            // and override follows copymode.
            if (!playmode)
            {
                isImport = false;
                isOverride = false;
            }
            else
            {
                isImport = true;
                isOverride = copymode;
            }

            // Every program entry is marked IsPlay, whatever its previous flags were.
            foreach (var program in command.ProgramInfos)
            {
                program.IsPlay = true;
                program.IsImport = isImport;
                program.IsOverride = isOverride;
            }

            // Any non-null password, including an empty one, adds an "admin" entry next to any
            // existing user entries.
            if (password != null)
            {
                var userInfo = new AuthenticUserInfo()
                {
                    PassWord = password,
                    UserName = "admin"
                };
                command.AuthenticUserInfos.Add(userInfo);
            }

            return CommandJsonMergeHelper.SaveJsonFile(command, commandFilePath, addBom: true);
        }


        private static bool IsExsitProgram(string name, string commandFilePath)
        {
            if (!File.Exists(commandFilePath))
            {
                return false;
            }
            // Reads the command file through FileManager.ObjectFromFileByBase64 and matches the
            // program by exact name. It returns false for a missing or unreadable file.
            var commandData = FileManager.ObjectFromFileByBase64<USBProgramJsonModel>(commandFilePath);
            if (commandData == null || commandData.ProgramInfos == null)
            {
                return false;
            }
            return commandData.ProgramInfos.FirstOrDefault(x => x.Name == name) != null;
        }

        private static USBProgramJsonModel GetJsonFileData(string commandFilePath)
        {
            // Uses the same reader as IsExsitProgram; a null result is handled by the caller.
            return FileManager.ObjectFromFileByBase64<USBProgramJsonModel>(commandFilePath);
        }
    }
}
