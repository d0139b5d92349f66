/*
 * Prepares playlist videos and pictures for publishing to a device: it probes video media, asks a
 * native rule engine which videos exceed the device's spec, and then rotates, transcodes or
 * resizes files so the widgets point at files the device can play. One instance carries shared
 * state across calls: a probe cache keyed by source path, a flat list of every per-widget probe
 * copy, and running id counters. GetMediaInfo and IsOverSpec fill and read that state, and the
 * split-stage builders then index it by widget uuid. VideoTranscodingProtocolConversion runs in
 * this order: rotation (Stage A), per-playlist probing and rule check, a window-count gate,
 * transcoding (StageB), and on split devices, splitting (StageC). Native rotation and transcoding
 * wait on a shared semaphore from PublichTaskManager, and reuse cached outputs named from the
 * source MD5 and the target parameters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;  // For file operations
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;  // For CancellationTokenSource support
using Config;
using Brireria.Base.Log;
using Brireria.Base.Overspec;
using Brireria.Base.Uitls;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Convert;
using Brireria.Core.Program.DbAccess.Media;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Overspec.DAL;
using Brireria.Core.Program.Overspec.VideoSplit;
using Brireria.Core.Program.Publish;
using Brireria.Core.TaskCenter;
using MediaInfo = Brireria.Core.Program.Overspec.DAL.MediaInfo;


namespace Brireria.Core.Program.Overspec
{
    using Helper = Brireria.Base.Utils.Helper;

    /// <summary>
    /// Nothing in the class resets mediaInfos, mediaInfosTempCopy or the three counters. One
    /// instance therefore keeps its probe results and numbering across every GetMediaInfo call it
    /// serves. The split decision and the StageB builders rely on mediaInfosTempCopy holding the
    /// probes made earlier on the same instance.
    /// </summary>
    public class OverspecManager
    {
        /// <summary>
        /// Static, so all instances share it. It maps a picture source path to a lock object and a
        /// count of callers currently using that path. The count lets the last caller drop the
        /// entry while the others keep the same lock object, so concurrent conversions of one file
        /// run one at a time.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (object Mutex, int RefCount)> FileLocks = new ConcurrentDictionary<string, (object, int)>();
        /// <summary>
        /// Probe cache keyed by OriginalDataSource, so each file goes to the native probe once per
        /// instance and widgets sharing a file reuse the entry. Entries are the shared originals;
        /// callers copy them before adding widget-specific fields. A null value can be stored when
        /// the probe JSON has no mediaInfo member.
        /// </summary>
        private Dictionary<string, MediaInfo> mediaInfos { get; set; } = new Dictionary<string, MediaInfo>();
        /// <summary>
        /// Every per-widget media copy made by GetMediaInfoForVideo, in probe order. It is later
        /// indexed by widget uuid (mediaExtend) to give each video's original media to the split
        /// decision and the StageB builders.
        /// </summary>
        List<MediaInfo> mediaInfosTempCopy = new List<MediaInfo>();
         /// <summary>
         /// Next MediaId to hand out. It starts at 0 and is post-incremented per kept video, so ids
         /// keep rising across playlists and calls on the same instance.
         /// </summary>
         int mediaId;
         /// <summary>
         /// windowId and WindowPriority are assigned together, and only to container windows that
         /// kept media. Windows built from loose page widgets keep whatever default WindowInfo
         /// gives them.
         /// </summary>
         int windowId;
         int WindowPriority;
        /// <summary>
        /// Fills programData from one playlist and reports whether any VIDEO widget exists. The
        /// result is true even when every probe fails and no page is added, so callers still reach
        /// IsOverSpec. programId is fixed at 1. The sync flag and the play version are queried from
        /// the device on each call. Probing also adds to the instance caches.
        /// </summary>
        public bool GetMediaInfo(PlayListData playListData, brireria.Core.Device.Model.Device.DeviceModel deviceModel, ref ProgramData programData)
        {
            bool isVideo = false;

            // 设置 ProgramData 的基本属性
            programData.programUuid = playListData.Uuid;
            programData.ProgramName = playListData.Name;
            programData.programId = 1;
            programData.superScreen = BaseConvertProtocol.IsLongScreenProgram(playListData,deviceModel);

            List<PageItem> PageItems = new List<PageItem>();

            // The instance-wide list is passed down so that each kept probe copy is also recorded
            // for the later uuid indexes.
            GetMediaInfoForSceneItems(playListData, PageItems, ref isVideo, this.mediaInfosTempCopy);

            // When no page holds a probed video, PageItems and ModelId keep whatever values the
            // caller's object already had.
            if (PageItems.Count != 0)
            {
                programData.PageItems = PageItems;
                programData.ModelId = deviceModel.ModelId.ToString();
            }
            // Both the sync flag and the version come from the device. IsSupportSync and
            // GetPlayVersion fall back to false and "V1.0" when the device query fails.
            programData.synchrPlay = IsSupportSync(deviceModel);
            programData .Version = GetPlayVersion(deviceModel);
            programData.Platform=deviceModel.Platform;
            return isVideo;
        }

        /// <summary>
        /// Builds one PageItem per scene, keyed by the scene Id, and adds it only when at least one
        /// window came out of it. A scene whose videos all failed probing leaves no page. It
        /// iterates a ToList snapshot of SceneItems.
        /// </summary>
        private void GetMediaInfoForSceneItems(PlayListData playList, List<PageItem> PageItems, ref bool isVideo, List<MediaInfo> mediaInfosTempCopy)
        {
            foreach (var SCitem in playList.SceneItems.ToList())
            {
                PageItem PageItem = new PageItem();
                PageInfo PageInfo = new PageInfo();
                PageInfo.PageId = SCitem.Id;
                PageItem.PageInfo = PageInfo;
                PageInfo.pageName = SCitem.Page.Name;
                List<WindowInfo> windowInfos = new List<WindowInfo>();
                // Loose VIDEO widgets become windows before container windows, which fixes the
                // order of WindowInfoList sent to the rule engine.
                GetMediaInfoForWidgets(SCitem, windowInfos, ref isVideo, mediaInfosTempCopy);
                GetMediaInfoForWidgetContainers(SCitem, windowInfos, ref isVideo, mediaInfosTempCopy);

                if (windowInfos.Count != 0)
                {
                    PageInfo.WindowInfoList = windowInfos;
                    PageItem.PageInfo = PageInfo;
                    PageItems.Add(PageItem);
                }
            }
        }

        /// <summary>
        /// Each VIDEO widget placed directly on the page becomes its own single-media window.
        /// isVideo is raised as soon as the type matches, before probing, so a video that cannot be
        /// probed still makes GetMediaInfo return true.
        /// </summary>
        private void GetMediaInfoForWidgets(SceneData SCitem, List<WindowInfo> windowInfos, ref bool isVideo, List<MediaInfo> mediaInfosTempCopy)
        {
            foreach (var item in SCitem.Page.Widgets)
            {
                if (item.Type == "VIDEO")
                {
                    isVideo = true;

                    WindowInfo windowInfo = new WindowInfo();
                    List<MediaInfo> mediaInfosTemp = new List<MediaInfo>();
                    GetMediaInfoForVideo(mediaInfosTemp, item, mediaInfosTempCopy);
                    
                    if (mediaInfosTemp.Count != 0)
                    {


                        windowInfo.MediaInfos = mediaInfosTemp;

                        windowInfos.Add(windowInfo);
                    }
                }

            }
        }

        /// <summary>
        /// Makes one window per container, collecting every VIDEO widget inside it. A container
        /// with null Contents or Widgets is treated as empty. A container whose videos all fail
        /// probing adds no window and uses no window id.
        /// </summary>
        private void GetMediaInfoForWidgetContainers(SceneData SCitem, List<WindowInfo> windowInfos, ref bool isVideo, List<MediaInfo> mediaInfosTempCopy)
        {
            foreach (var item in SCitem.Page.WidgetContainers.ToList())
            {
                WindowInfo windowInfo = new WindowInfo();
                List<MediaInfo> mediaInfosTemp = new List<MediaInfo>();

                foreach (var widget in (item.Contents?.Widgets ?? new ObservableCollection<WidgetData>()).ToList())
                {
                    if (widget.Type == "VIDEO")
                    {
                        isVideo = true;
                        GetMediaInfoForVideo(mediaInfosTemp, widget, mediaInfosTempCopy);
                        
                    }
                }
                if (mediaInfosTemp.Count != 0)
                {

                    windowInfo.MediaInfos = mediaInfosTemp;
                    // Post-increment: on a fresh instance the first kept container window gets
                    // WindowId 0 and WindowPriority 0, and the next gets 1 and 1. The counters are
                    // never reset, so a second playlist continues from where the first stopped.
                    windowInfo.WindowId = windowId++;
                    windowInfo.WindowPriority = WindowPriority++;  
                    windowInfos.Add(windowInfo);
                }
            }
        }

        /// <summary>
        /// Probes one video widget. When the probe gives a height, it appends a widget-specific
        /// copy to both the window's list and the instance-wide list. Widgets with a null
        /// OriginalDataSource return before any probe.
        /// </summary>
        private void GetMediaInfoForVideo(List<MediaInfo> mediaInfosTemp, WidgetData widget, List<MediaInfo> mediaInfosTempCopy)
        {
            MediaInfo mediaInfo = new MediaInfo();
            if (widget.OriginalDataSource == null)
            {
                return;
            }
            // On a cache miss the native probe is called, and mediaInfo is read right after the
            // call returns, so it reflects the probe only if the callback has run by then. A
            // non-zero code caches nothing, so the next widget with this path probes again. Code 0
            // caches either the parsed media or the blank starting object (when the JSON parses to
            // null), so later widgets with this path skip the probe.
            if (!mediaInfos.ContainsKey(widget.OriginalDataSource))
            {
                //调用地址转换CBB拿到视频信息
                CbbOfSpecMedia.Instance.nGetSpecMediaInfoParseExp(widget.OriginalDataSource, (int code, IntPtr res) =>
                {
                    if (code == 0)
                    {
                        // Marshal.PtrToStringUTF8 reads the native buffer as UTF-8 text; the JSON
                        // wraps the media under a mediaInfo member.
                        MediaInfoJson mediaInfoJson = Helper.iJsonConvert.DeserializeObject<MediaInfoJson>(Marshal.PtrToStringUTF8(res));

                        if (mediaInfoJson != null)
                        {
                            mediaInfo = mediaInfoJson.mediaInfo;
                        }
                        this.mediaInfos.Add(widget.OriginalDataSource, mediaInfo);
                    }

                });
            }
            else
            {
                mediaInfos.TryGetValue(widget.OriginalDataSource, out mediaInfo);
            }

            // The Height check filters out blank probes. A blank starting object or a null cache
            // entry adds nothing for this widget, and its window may end up empty and be dropped.
            if (mediaInfo != null && !string.IsNullOrEmpty(mediaInfo.Height))
            {
                // Copies the media so the widget-specific fields below do not land on the cached
                // entry that other widgets with the same file share. If the copy comes back null,
                // the cached object itself is changed.
                MediaInfo tempMediaInfo = Helper.iJsonConvert.CopyObject<MediaInfo>(mediaInfo) ?? mediaInfo; // 如果CopyObject返回null，就用原始对象
                // mediaExtend carries the widget Uuid as text. Every later lookup (the uuid
                // indexes and AddVideoFileForWidgets) uses it as the join key to find this
                // widget's media.
                tempMediaInfo.mediaExtend = widget.Uuid.ToString();
                tempMediaInfo.MediaId = mediaId++;
                tempMediaInfo.MediaPath = widget.OriginalDataSource;
                tempMediaInfo.mediaReserve = widget.Name;
                
                mediaInfosTemp.Add(tempMediaInfo);
                // The same object goes into both lists, so a change made through one is visible
                // through the other.
                mediaInfosTempCopy.Add(tempMediaInfo);
            }
        }

        /// <summary>
        /// Sends the program to the native rule engine as JSON and returns true only when the
        /// engine's answer has OverSpec set. programTempResult is replaced only then; otherwise the
        /// caller's object is left as passed. A failing engine code switches to DefaultOverSpec,
        /// which clamps sizes locally.
        /// </summary>
        public bool IsOverSpec(ProgramData programData, ref ProgramData programTempResult)
        {
            bool overSpec = false;
            // 调用CBB的接口来做规则判定
            // 先把programData转成json
            var json = Helper.iJsonConvert.SerializeObject(programData);
            ProgramData programTemp = new ProgramData();
            // 调用规则引擎，开始判断是否超规格
            CbbOfSpecMedia.Instance.nOverSpecProgramRulingExp(json, (int code, IntPtr res) =>
            {
                // Exceptions here, including parse errors raised inside DefaultOverSpec, are
                // logged and swallowed; programTemp then holds whatever it was last assigned.
                try
                {
                    if (code == 0)
                    {
                        string resTemp = Marshal.PtrToStringUTF8(res);
                        programTemp = Helper.iJsonConvert.DeserializeObject<ProgramData>(resTemp);
                    }
                    else
                    {
                        NLogHelper.LogError(LogModuleType.Program, $"nOverSpecProgramRulingExp Failed code = {code}");
                        //兜底策略
                        DefaultOverSpec(programData, ref programTemp);
                    }
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.Program, "IsOverSpec nOverSpecProgramRulingExp Exception " + ex.Message + ":" + ex.StackTrace, ex);
                }
            });
            // A JSON answer that deserializes to null lands here and counts as not over spec.
            if (programTemp == null)
            {
                NLogHelper.LogError(LogModuleType.Program, $"IsOverSpec programTemp == null");
                return overSpec;
            }
            if (programTemp.OverSpec)
            {
                overSpec = true;
                // The input uuid is copied back onto the result because VideoConvertForCBB later
                // matches over-spec programs to playlists by programUuid.
                programTemp.programUuid = programData.programUuid;
                programTempResult = programTemp;
            }
            return overSpec;
        }

        /// <summary>
        /// 当依赖的最新转码版本共享库加载异常时，超规格判定直接走兼容逻辑，避免设备没有规格信息可装载时无法完成发布
        /// </summary>
        private static void DefaultOverSpec(ProgramData programReq, ref ProgramData programRes)
        {
            bool overSpec = false;
            // Works on a copy of the request so the request's own media are not clamped. If
            // CopyObject returns null, the request itself is changed.
            programRes = Helper.iJsonConvert.CopyObject<ProgramData>(programReq) ?? programReq;
            foreach (var pageWindows in programRes.PageItems)
            {
                // Each page gets a fresh OverSpecThroughput so the later window-count check always
                // finds an object. Its counts are whatever the type's defaults are.
                OverSpecThroughput throughput = new OverSpecThroughput();

                pageWindows.PageInfo.overSpecThroughput = throughput;

                foreach (var window in pageWindows.PageInfo.WindowInfoList)
                {
                    List<MediaInfo> mediaInfosTemp = new List<MediaInfo>();
                    foreach (var item in window.MediaInfos)
                    {
                        bool isChange = false;
                        // Width and height are clamped separately, without keeping the aspect
                        // ratio. 3840x2160 becomes 1920x1080, and 2560x1600 also becomes
                        // 1920x1080, while 1280x720 is left alone and not listed. int.Parse throws
                        // on a blank or non-numeric size.
                        if (int.Parse(item.Width) > 1920)
                        {
                            item.Width = "1920";
                            isChange = true;
                            overSpec = true;
                        }

                        if (int.Parse(item.Height) > 1080)
                        {
                            item.Height = "1080";
                            isChange = true;
                            overSpec = true;
                        }

                        // Only changed media are listed. Each is a copy tagged with error code -5,
                        // and because item was already clamped, the copy carries the clamped size
                        // as the transcode target.
                        if (isChange)
                        {
                            var tempMediaInfo = Helper.iJsonConvert.CopyObject<MediaInfo>(item) ?? item;
                            tempMediaInfo.overSpecErrorCode = new List<int>() { -5 };
                            mediaInfosTemp.Add(tempMediaInfo);
                        }
                    }
                    // OverSpecInfos is replaced for every window, so a window with nothing to
                    // clamp ends up with an empty list.
                    window.OverSpecInfos = mediaInfosTemp;

                }
            }
            // The program-level flag is raised if any media in any window was clamped.
            programRes.OverSpec = overSpec;
        }
        /// <summary>
        /// Result codes for the publish preprocessing steps. The trailing names are aliases sharing
        /// values with the codes above: OK is Success, Cancel and NoSelection are
        /// Error_TransCodeCancel, and NoCheck is Error_RuleFailed. Comparing against either name
        /// gives the same result.
        /// </summary>
        public enum OverSpecCode
        {
            Success = 0,
            Error_RuleFailed = 1,
            Error_RuleFailed_OverWidget = 2,
            Error_TransCodeFailed = 3,
            Error_TransCodeCancel = 4,//用户取消转码任务
            Error_RotateFailed = 5,
            OK = Success,
            Cancel = Error_TransCodeCancel,
            NoSelection = Error_TransCodeCancel,
            NoCheck = Error_RuleFailed,
        }

        /// <summary>
        /// Codes the native transcoding callback can report. Only Error_TransCodeCancel is checked,
        /// in TranscodingExp, to tell a cancelled job from a failed one.
        /// </summary>
        public enum OverSpecInterfaceErrorCode
        {
            Success = 0,
            Error_TransCodeCancel = 772,
        }

        /// <summary>
        /// 视频媒体发布前处理。
        /// <para>Stage A：仅当片元列表中存在旋转片元时，先对本地产物目录的旋转缓存做哈希复用；完成后立即释放转码信号量，不与 Stage&#160;B（CBB 协议转码）交叉持有。</para>
        /// <para>Stage B：超规格视频批量调用 CBB 转码，与 Stage&#160;A 串行，避免双重信号量互锁。</para>
        /// </summary>
        public OverSpecCode VideoTranscodingProtocolConversion(List<PlayListData> playListDatas, brireria.Core.Device.Model.Device.DeviceModel deviceModel, CancellationTokenSource cancelToken, PublishPreprocessCallback progressCallback, ref string errorMsg)
        {
            // Stage A runs to completion, including releasing its semaphore, before any rule check
            // or StageB starts. Its failure is turned into a message by MapPublishMediaError and
            // returned immediately.
            OverSpecCode ret = VideoRotationProtocolConversion(playListDatas, cancelToken, progressCallback, ref errorMsg);
            if (ret != OverSpecCode.Success)
            {
                PublishMediaProgress.MapPublishMediaError(ret, ref errorMsg);
                return ret;
            }

            // A device with no SFConfig counts as not supporting split, which sends it down the
            // per-program VideoConvertForCBB path.
            bool deviceSupportSplit = deviceModel.SFConfig?.ConfigInfo.PlayManager.VideoSplit ?? false;
            NLogHelper.LogDebug(LogModuleType.VideoSplit,
                $"VideoSplit TestCase1: Device capability check, deviceSupportSplit={deviceSupportSplit}, " +
                $"playListCount={playListDatas.Count}");

            // Playlists are probed and judged one by one. Besides filling this list, GetMediaInfo
            // records every probe in mediaInfosTempCopy, which the split decision and StageB read.
            // A playlist with no video, or one that is not over spec, adds nothing.
            List<ProgramData> overSpecProgramDatas = new List<ProgramData>();
            foreach (PlayListData playListData in playListDatas)
            {
                ProgramData programData = new ProgramData();
                // 获取媒体信息，找到视频媒体
                if (GetMediaInfo(playListData, deviceModel, ref programData))
                {
                    ProgramData overSpecProgramData = new ProgramData();
                    if (IsOverSpec(programData, ref overSpecProgramData))
                    {
                        overSpecProgramDatas.Add(overSpecProgramData);
                    }
                    else
                    {
                        NLogHelper.LogDebug(LogModuleType.Program, "OverspecManager IsOverSpec false ");
                    }
                }
                else
                {
                    NLogHelper.LogDebug(LogModuleType.Program, "OverspecManager GetMediaInfo false ");
                }
            }

            // Stays null when the device cannot split or when building the decision throws. For a
            // split device, a null decision makes StageB return Success with nothing transcoded,
            // and StageC still runs.
            VideoSplitManager.VideoSplitPreparationDecision videoSplitDecision = null;
            if (deviceSupportSplit)
            {
                try
                {
                    VideoSplitManager videoSplitManager = new VideoSplitManager();
                    videoSplitDecision = videoSplitManager.BuildVideoSplitPreparationDecision(
                        playListDatas, overSpecProgramDatas, mediaInfosTempCopy);
                    videoSplitManager.LogVideoSplitPreparationDecision(videoSplitDecision);
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.VideoSplit,
                        "VideoSplit BuildDecision exception: " + ex.Message, ex);
                }
            }
            // Checked for every device type, before any transcoding. A page whose actual window
            // count exceeds the engine's maximum aborts the whole publish with the widget-count
            // message. For example, maxWindowCount 4 with ActualWindowCount 5 fails and formats 4
            // into the suggestion; equal counts pass.
            foreach (var overSpecProgramData in overSpecProgramDatas)
            {
                foreach (var pageInfos in overSpecProgramData.PageItems.Select(pageWindows => pageWindows.PageInfo))
                {
                    if (pageInfos.overSpecThroughput.maxWindowCount < pageInfos.overSpecThroughput.ActualWindowCount)
                    {
                        string suggestionFormat = Helper.ResourceDictionaryManager.GetResource("PublishCheck_Overspec_ErrorSuggestion");
                        string widgetRangeSuggestion = string.Format(suggestionFormat, pageInfos.overSpecThroughput.maxWindowCount);
                        errorMsg = Helper.ResourceDictionaryManager.GetResource("PublishCheck_Overspec_TransCode_Failed_WidgetCountOverSpec") + "，" + widgetRangeSuggestion;
                        return OverSpecCode.Error_RuleFailed_OverWidget;
                    }
                }
            }

            NLogHelper.LogDebug(LogModuleType.VideoSplit,
                $"VideoSplit TestCase1: Starting StageB (Transcoding), deviceSupportSplit={deviceSupportSplit}, " +
                $"overSpecPrograms={overSpecProgramDatas.Count}, playLists={playListDatas.Count}");
            NLogHelper.LogDebug(LogModuleType.VideoSplit, "VideoSplit TestCase3: Starting StageB transcoding logic test");
            // Split devices transcode per widget category using the decision. Other devices
            // transcode per over-spec program from the engine's OverSpecInfos.
            if (deviceSupportSplit)
            {
                NLogHelper.LogDebug(LogModuleType.VideoSplit, "VideoSplit TestCase3: Device supports split, executing VideoConvertForSplitDeviceStageB");
                ret = VideoConvertForSplitDeviceStageB(overSpecProgramDatas, playListDatas, videoSplitDecision, cancelToken, progressCallback);
            }
            else
            {
                NLogHelper.LogDebug(LogModuleType.VideoSplit, "VideoSplit TestCase3: Device does not support split, executing VideoConvertForCBB");
                ret = VideoConvertForCBB(overSpecProgramDatas, playListDatas, cancelToken, progressCallback);
            }
            NLogHelper.LogDebug(LogModuleType.VideoSplit,
                $"VideoSplit TestCase1: StageB completed, ret={ret}, deviceSupportSplit={deviceSupportSplit}");
            NLogHelper.LogDebug(LogModuleType.VideoSplit, $"VideoSplit TestCase3: StageB transcoding logic test completed, ret={ret}");

            // StageC splitting runs only on split devices and only after StageB succeeded, on a
            // new VideoSplitManager. An exception there becomes Error_TransCodeFailed.
            if (deviceSupportSplit && ret == OverSpecCode.Success)
            {
                NLogHelper.LogDebug(LogModuleType.VideoSplit,
                    $"VideoSplit TestCase1: Starting StageC (Splitting), deviceSupportSplit={deviceSupportSplit}, " +
                    $"playLists={playListDatas.Count}, splitCandidates={videoSplitDecision?.SplitCandidateCount ?? 0}");
                NLogHelper.LogDebug(LogModuleType.VideoSplit, "VideoSplit TestCase4: Starting StageC splitting logic test");
                try
                {
                    VideoSplitManager videoSplitManager = new VideoSplitManager();
                    ret = videoSplitManager.SplitVideosAndWriteSegments(playListDatas, cancelToken, progressCallback);
                    NLogHelper.LogDebug(LogModuleType.VideoSplit,
                        $"VideoSplit TestCase1: StageC completed, ret={ret}, deviceSupportSplit={deviceSupportSplit}");
                    NLogHelper.LogDebug(LogModuleType.VideoSplit, $"VideoSplit TestCase4: StageC splitting logic test completed, ret={ret}");
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.VideoSplit,
                        $"VideoSplit StageC exception: {ex.Message}, playLists={playListDatas.Count}", ex);
                    ret = OverSpecCode.Error_TransCodeFailed;
                }
            }
            else if (!deviceSupportSplit)
            {
                NLogHelper.LogDebug(LogModuleType.VideoSplit, "VideoSplit TestCase1: Skipping StageC (deviceSupportSplit=false)");
            }
            else
            {
                NLogHelper.LogDebug(LogModuleType.VideoSplit,
                    $"VideoSplit TestCase1: Skipping StageC (StageB failed, ret={ret})");
            }

            // The final message depends only on the code. A cancel gets the publish-cancelled
            // text, any other failure gets the generic transcode-failed text, and Success leaves
            // errorMsg as it was.
            if (ret == OverSpecCode.Error_TransCodeCancel)
            {
                errorMsg = Helper.ResourceDictionaryManager.GetResource("TaskCenter_Failed_PublishCancel");
            }
            else if (ret != OverSpecCode.Success)
            {
                errorMsg = Helper.ResourceDictionaryManager.GetResource("PublishCheck_Overspec_TransCode_Failed");
            }
            return ret;
        }

        /// <summary>
        /// 分割设备发布超规格视频转码分流入口
        /// </summary>
        private OverSpecCode VideoConvertForSplitDeviceStageB(
            List<ProgramData> overSpecProgramDatas,
            List<PlayListData> playListDatas,
            VideoSplitManager.VideoSplitPreparationDecision videoSplitDecision,
            CancellationTokenSource cancelToken,
            PublishPreprocessCallback progressCallback)
        {
            NLogHelper.LogInfo(LogModuleType.VideoSplit,
                $"VideoSplit StageB: Starting, nonResolutionOverSpecCount={videoSplitDecision?.NonResolutionOverSpecMediaCount ?? 0}, " +
                $"splitCandidateCount={videoSplitDecision?.SplitCandidateCount ?? 0}");

            // With no decision there is nothing to classify. This is reported as success, so the
            // caller still goes on to StageC.
            if (videoSplitDecision == null)
            {
                NLogHelper.LogInfo(LogModuleType.VideoSplit, "VideoSplit StageB: videoSplitDecision is null, skipping transcoding");
                return OverSpecCode.Success;
            }

            // Origin media come from the probe copies and targets from the engine's OverSpecInfos;
            // both are keyed by widget uuid through mediaExtend.
            Dictionary<string, MediaInfo> originByWidgetUuid = BuildOriginMediaInfoIndexByWidgetUuid(mediaInfosTempCopy);
            Dictionary<string, MediaInfo> targetByWidgetUuid = BuildOverSpecTargetMediaInfoIndexByWidgetUuid(overSpecProgramDatas);
            HashSet<string> splitCandidates = new HashSet<string>(videoSplitDecision.SplitCandidateWidgetUuids);
            HashSet<string> nonResolutionOverSpec = new HashSet<string>(videoSplitDecision.NonResolutionOverSpecWidgetUuids);

            NLogHelper.LogDebug(LogModuleType.VideoSplit,
                $"VideoSplit StageB: Building transcode widgets, originMediaCount={originByWidgetUuid.Count}, " +
                $"targetMediaCount={targetByWidgetUuid.Count}, splitCandidates={splitCandidates.Count}, " +
                $"nonResolutionOverSpec={nonResolutionOverSpec.Count}");

            List<WidgetData> transcodeWidgets = new List<WidgetData>();

            // The three builders see disjoint sets: non-resolution over-spec widgets, split
            // candidates that are not also non-resolution, and every remaining widget with an
            // engine target. Each builder writes its transcode request onto the widget object
            // itself.
            if (nonResolutionOverSpec.Count > 0)
            {
                NLogHelper.LogDebug(LogModuleType.VideoSplit, $"VideoSplit TestCase3: Processing non-resolution over-spec videos, count={nonResolutionOverSpec.Count}");
                List<WidgetData> nonResolutionWidgets = BuildNonResolutionOverSpecTranscodeWidgets(
                    playListDatas, videoSplitDecision.NonResolutionOverSpecWidgetUuids,
                    splitCandidates, originByWidgetUuid, targetByWidgetUuid);
                transcodeWidgets.AddRange(nonResolutionWidgets);
                NLogHelper.LogDebug(LogModuleType.VideoSplit, $"VideoSplit TestCase3: Non-resolution over-spec widgets built, count={nonResolutionWidgets.Count}");
            }

            if (splitCandidates.Count > 0)
            {
                NLogHelper.LogDebug(LogModuleType.VideoSplit, $"VideoSplit TestCase3: Processing split candidate videos, count={splitCandidates.Count}");
                List<WidgetData> splitCandidateWidgets = BuildSplitCandidateTranscodeWidgets(
                    playListDatas, splitCandidates, nonResolutionOverSpec,
                    originByWidgetUuid, targetByWidgetUuid);
                transcodeWidgets.AddRange(splitCandidateWidgets);
                NLogHelper.LogDebug(LogModuleType.VideoSplit, $"VideoSplit TestCase3: Split candidate widgets built, count={splitCandidateWidgets.Count}");
            }

            NLogHelper.LogDebug(LogModuleType.VideoSplit, "VideoSplit TestCase3: Processing other transcode videos");
            List<WidgetData> otherTranscodeWidgets = BuildOtherTranscodeWidgets(
                playListDatas, splitCandidates, nonResolutionOverSpec,
                originByWidgetUuid, targetByWidgetUuid);
            transcodeWidgets.AddRange(otherTranscodeWidgets);
            NLogHelper.LogDebug(LogModuleType.VideoSplit, $"VideoSplit TestCase3: Other transcode widgets built, count={otherTranscodeWidgets.Count}");

            // A uuid seen twice, for example the same widget reached through two playlists, keeps
            // only its first occurrence, in builder order.
            List<WidgetData> widgetsToTranscode = transcodeWidgets
                .GroupBy(w => w.Uuid.ToString())
                .Select(g => g.First())
                .ToList();

            // Widgets that the builders skipped (no MD5, failed check, unchanged size, no target)
            // are not transcoded at all.
            if (widgetsToTranscode.Count == 0)
            {
                NLogHelper.LogInfo(LogModuleType.VideoSplit, "VideoSplit StageB: No widgets need transcoding (all cached or skipped)");
                return OverSpecCode.Success;
            }

            NLogHelper.LogInfo(LogModuleType.VideoSplit,
                $"VideoSplit StageB: Starting transcoding, widgetCount={widgetsToTranscode.Count}, " +
                $"nonResolutionOverSpecCount={widgetsToTranscode.Count(w => nonResolutionOverSpec.Contains(w.Uuid.ToString()))}, " +
                $"splitCandidateCount={widgetsToTranscode.Count(w => splitCandidates.Contains(w.Uuid.ToString()))}, " +
                $"otherTranscodeCount={widgetsToTranscode.Count(w => !nonResolutionOverSpec.Contains(w.Uuid.ToString()) && !splitCandidates.Contains(w.Uuid.ToString()))}");

            // The list overload handles cache hits, deduplication, the transcoding semaphore and
            // moving outputs into place.
            OverSpecCode transcodeResult = VideoConvertForCBB(widgetsToTranscode, progressCallback, cancelToken);

            NLogHelper.LogInfo(LogModuleType.VideoSplit, $"VideoSplit StageB: Transcoding completed, ret={transcodeResult}, widgetCount={widgetsToTranscode.Count}");
            return transcodeResult;
        }


        /// <summary>
        /// Flattens every window's OverSpecInfos across all over-spec programs into a map keyed by
        /// mediaExtend. Null levels are skipped, and a uuid listed twice keeps the last entry seen.
        /// </summary>
        private static Dictionary<string, MediaInfo> BuildOverSpecTargetMediaInfoIndexByWidgetUuid(List<ProgramData> overSpecProgramDatas)
        {
            Dictionary<string, MediaInfo> map = new Dictionary<string, MediaInfo>();
            foreach (ProgramData program in overSpecProgramDatas)
            {
                if (program?.PageItems == null) { continue; }
                foreach (PageItem page in program.PageItems)
                {
                    foreach (WindowInfo window in page?.PageInfo?.WindowInfoList ?? new List<WindowInfo>())
                    {
                        foreach (MediaInfo info in window?.OverSpecInfos ?? new List<MediaInfo>())
                        {
                            if (info != null && !string.IsNullOrEmpty(info.mediaExtend))
                            {
                                map[info.mediaExtend] = info;
                            }
                        }
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// Indexes the probe copies the same way; a later entry with the same uuid overwrites an
        /// earlier one.
        /// </summary>
        private static Dictionary<string, MediaInfo> BuildOriginMediaInfoIndexByWidgetUuid(IReadOnlyCollection<MediaInfo> originMediaInfos)
        {
            Dictionary<string, MediaInfo> map = new Dictionary<string, MediaInfo>();
            foreach (MediaInfo info in originMediaInfos)
            {
                if (info != null && !string.IsNullOrEmpty(info.mediaExtend))
                {
                    map[info.mediaExtend] = info;
                }
            }
            return map;
        }

        /// <summary>
        /// 构建非分辨率超规格视频的转码片元（合并转码）
        /// <para>合并转码包括：尺寸压缩 + 编码转换 + 容器转换 + 帧率调整，全部在同一次CBB调用中完成。
        /// 如果同时是拆分候选，还会调用nCheckSplitVideoMediaInfo检查压缩后分辨率是否仍需拆分（如4K→4K仍>4096需要拆分）。</para>
        /// </summary>
        private List<WidgetData> BuildNonResolutionOverSpecTranscodeWidgets(
            List<PlayListData> playListDatas,
            IReadOnlyCollection<string> nonResolutionOverSpecWidgetUuids,
            HashSet<string> splitCandidates,
            Dictionary<string, MediaInfo> originByWidgetUuid,
            Dictionary<string, MediaInfo> targetByWidgetUuid)
        {
            HashSet<string> nonResolutionSet = new HashSet<string>(nonResolutionOverSpecWidgetUuids);
            List<WidgetData> widgets = new List<WidgetData>();

            foreach (WidgetData widget in EnumerateVideoWidgets(playListDatas))
            {
                string widgetUuid = widget.Uuid.ToString();
                // A widget is built only when it is in the non-resolution set and has both a
                // probed origin and an engine target.
                if (!nonResolutionSet.Contains(widgetUuid) || !originByWidgetUuid.TryGetValue(widgetUuid, out MediaInfo origin) || !targetByWidgetUuid.TryGetValue(widgetUuid, out MediaInfo overSpecTarget))
                {
                    continue;
                }

                // A source without a resolvable MD5 is left out of transcoding without any log
                // here.
                string md5 = ResolveSourceMd5PreferMediaStore(widget.OriginalDataSource);
                if (string.IsNullOrEmpty(md5))
                {
                    continue;
                }

                // The native split check receives this bare file name (MD5 plus the origin's
                // Postfix) as MediaPath, not the full source path.
                string md5FileName = md5 + "." + origin.Postfix;
                // The target keeps the origin's width and height and takes its codec, container,
                // frame rate and byte rate from the engine.
                MediaInfo target = BuildMergedTranscodeTargetForNonResolutionOverSpec(origin, overSpecTarget);

                //拆分候选需调用 nCheckSplitVideoMediaInfo，读取CBB返回的缩放尺寸，回填到真实转码输入。
                if (splitCandidates.Contains(widgetUuid))
                {
                    NLogHelper.LogDebug(LogModuleType.VideoSplit, $"VideoSplit TestCase3: Non-resolution over-spec video is also split candidate, calling nCheckSplitVideoMediaInfo to check scaling requirement, widgetUuid={widgetUuid}");
                    if (TryGetSplitCheckTargetMediaInfo(md5FileName, target, out MediaInfo recheckedTargetInfo) && recheckedTargetInfo != null)
                    {
                        NLogHelper.LogDebug(LogModuleType.VideoSplit,
                            $"VideoSplit TestCase3: Scaling requirement merged, widgetUuid={widgetUuid}, " +
                            $"originalResolution={target.Width}x{target.Height}, " +
                            $"scaledResolution={recheckedTargetInfo.Width}x{recheckedTargetInfo.Height}");

                        target.Width = recheckedTargetInfo.Width;
                        target.Height = recheckedTargetInfo.Height;
                    }
                }

                PrepareWidgetTranscoding(widget, md5, target);
                widgets.Add(widget);
            }

            return widgets;
        }

        /// <summary>
        /// 构建拆分候选（纯分辨率超规格）视频的转码片元（独立转码）
        /// <para>在每个拆分候选视频上额外调用nCheckSplitVideoMediaInfo，读取CBB返回的真实缩放尺寸；调用失败或分辨率不变时跳过转码。
        /// 注意：此方法处理纯分辨率超规格视频（如4K→2K），不处理同时也是非分辨率超规格的视频。</para>
        /// </summary>
        private List<WidgetData> BuildSplitCandidateTranscodeWidgets(
            List<PlayListData> playListDatas,
            HashSet<string> splitCandidates,
            HashSet<string> nonResolutionOverSpec,
            Dictionary<string, MediaInfo> originByWidgetUuid,
            Dictionary<string, MediaInfo> targetByWidgetUuid)
        {
            List<WidgetData> widgets = new List<WidgetData>();

            foreach (WidgetData widget in EnumerateVideoWidgets(playListDatas))
            {
                string widgetUuid = widget.Uuid.ToString();
                // Non-resolution widgets are excluded here because the previous builder already
                // handles them, including the ones that are also split candidates.
                if (!splitCandidates.Contains(widgetUuid) || nonResolutionOverSpec.Contains(widgetUuid) ||
                    widget.OriginalDataSource == null || !originByWidgetUuid.TryGetValue(widgetUuid, out MediaInfo origin))
                {
                    continue;
                }

                string md5 = ResolveSourceMd5PreferMediaStore(widget.OriginalDataSource);
                if (string.IsNullOrEmpty(md5))
                {
                    continue;
                }

                string md5FileName = md5 + "." + origin.Postfix;

                // The check input is a plain copy of the origin, so an unchanged answer means the
                // check asks for no resize.
                MediaInfo splitTarget = BuildMergedTranscodeTargetForSplitCandidate(origin);
                NLogHelper.LogDebug(LogModuleType.VideoSplit, $"VideoSplit TestCase3: Split candidate video, calling nCheckSplitVideoMediaInfo to check if transcoding needed, widgetUuid={widgetUuid}, originalResolution={origin.Width}x{origin.Height}");

                // No answer, a native error or an unchanged size all skip this widget.
                if (!TryGetSplitCheckTargetMediaInfo(md5FileName, splitTarget, out MediaInfo compressedTarget) || compressedTarget == null)
                {
                    NLogHelper.LogDebug(LogModuleType.VideoSplit, $"VideoSplit StageB: Split candidate check failed or no resolution change, widgetUuid={widgetUuid}, skipping transcoding");
                    continue;
                }

                bool sameResolution = string.Equals(splitTarget.Width, compressedTarget.Width, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(splitTarget.Height, compressedTarget.Height, StringComparison.OrdinalIgnoreCase);
                if (sameResolution)
                {
                    NLogHelper.LogDebug(LogModuleType.VideoSplit,
                        $"VideoSplit StageB: Split candidate no resolution change, " +
                        $"widgetUuid={widgetUuid}, width={splitTarget.Width}, height={splitTarget.Height}, skipping transcoding");
                    continue;
                }

                // The threshold of 4096 applies to the checked width. Example: 7680x4320 checked
                // to 3840x2160 is within it, so the engine's full target (size, codec, container
                // and rates) is used when one exists, and the checked answer otherwise. 7680x4320
                // checked to 5120x2880 exceeds it, so the check answer itself becomes the target.
                // A width that does not parse also takes the second branch and logs
                // compressedWidth as 0.
                if (int.TryParse(compressedTarget.Width, out int compressedWidth) && 
                    compressedWidth <= 4096)
                {
                    if (!targetByWidgetUuid.TryGetValue(widgetUuid, out MediaInfo overSpecInfo))
                    {
                        NLogHelper.LogWarn(LogModuleType.VideoSplit,
                            $"VideoSplit StageB: Split candidate compressed width <= threshold but no overSpec target found, " +
                            $"widgetUuid={widgetUuid}, compressedWidth={compressedWidth}, threshold=4096, " +
                            $"using compressed resolution anyway");
                        splitTarget = compressedTarget;
                    }
                    else
                    {
                        splitTarget = BuildMergedTranscodeTargetForSplitCandidateWithOverSpecResolution(origin, overSpecInfo);
                        NLogHelper.LogInfo(LogModuleType.VideoSplit,
                            $"VideoSplit StageB: Split candidate compressed width <= threshold, using overSpec target, " +
                            $"widgetUuid={widgetUuid}, compressedResolution={compressedTarget.Width}x{compressedTarget.Height}, " +
                            $"overSpecResolution={overSpecInfo.Width}x{overSpecInfo.Height}, " +
                            $"overSpecCodec={overSpecInfo.Codec}, overSpecPostfix={overSpecInfo.Postfix}, " +
                            $"overSpecFPS={overSpecInfo.FramesPerSecond}, overSpecByteRate={overSpecInfo.ByteRate}, " +
                            $"finalResolution={splitTarget.Width}x{splitTarget.Height}");
                    }
                }
                else
                {
                    splitTarget = compressedTarget;
                    NLogHelper.LogInfo(LogModuleType.VideoSplit,
                        $"VideoSplit StageB: Split candidate needs transcoding, widgetUuid={widgetUuid}, " +
                        $"original={origin.Width}x{origin.Height}, compressed={compressedTarget.Width}x{compressedTarget.Height}, " +
                        $"compressedWidth={compressedWidth}, threshold=4096, " +
                        $"using compressed resolution");
                }

                PrepareWidgetTranscoding(widget, md5, splitTarget);
                widgets.Add(widget);
            }

            return widgets;
        }

        /// <summary>
        /// 构建其他转码片元（既非拆分候选也非非分辨率超规格的视频）
        /// <para>规格索引查表 → 解析MD5 → PrepareWidgetTranscoding。</para>
        /// </summary>
        private List<WidgetData> BuildOtherTranscodeWidgets(
            List<PlayListData> playListDatas,
            HashSet<string> splitCandidates,
            HashSet<string> nonResolutionOverSpec,
            Dictionary<string, MediaInfo> originByWidgetUuid,
            Dictionary<string, MediaInfo> targetByWidgetUuid)
        {
            List<WidgetData> widgets = new List<WidgetData>();
            // The exclusion set is the union of the two categories that the other builders handle.
            HashSet<string> otherMediaUuids = new HashSet<string>(splitCandidates);
            otherMediaUuids.UnionWith(nonResolutionOverSpec);

            foreach (WidgetData widget in EnumerateVideoWidgets(playListDatas))
            {
                string widgetUuid = widget.Uuid.ToString();
                // Needs both an engine target and a probed origin; only the engine target is used
                // as the transcode request.
                if (otherMediaUuids.Contains(widgetUuid) || widget.OriginalDataSource == null ||
                    !targetByWidgetUuid.TryGetValue(widgetUuid, out MediaInfo target) || !originByWidgetUuid.TryGetValue(widgetUuid, out MediaInfo origin))
                {
                    continue;
                }

                string md5 = ResolveSourceMd5PreferMediaStore(widget.OriginalDataSource);
                if (string.IsNullOrEmpty(md5))
                {
                    continue;
                }

                PrepareWidgetTranscoding(widget, md5, target);
                widgets.Add(widget);
                NLogHelper.LogDebug(LogModuleType.VideoSplit,
                    $"VideoSplit StageB: Other transcode widget added, widgetUuid={widgetUuid}, " +
                    $"targetResolution={target.Width}x{target.Height}, targetCodec={target.Codec}, " +
                    $"targetPostfix={target.Postfix}, targetFPS={target.FramesPerSecond}, targetByteRate={target.ByteRate}");
            }

            return widgets;
        }

        /// <summary>
        /// 将原始视频信息复制为拆分阶段使用的目标媒体信息（仅用于nCheckSplitVideoMediaInfo检测）。
        /// </summary>
        private static MediaInfo BuildMergedTranscodeTargetForSplitCandidate(MediaInfo origin)
        {
            // Returns a copy of the origin, or the origin itself when the copy comes back null.
            return Helper.iJsonConvert.CopyObject<MediaInfo>(origin) ?? origin;
        }

        /// <summary>
        /// 构建拆分候选视频的转码目标媒体信息，使用规格建议的分辨率（当compressedWidth ≤ 4096时）。
        /// </summary>
        private static MediaInfo BuildMergedTranscodeTargetForSplitCandidateWithOverSpecResolution(MediaInfo origin, MediaInfo overSpecTarget)
        {
            //从规格判定中获取目标分辨率
            return Helper.iJsonConvert.CopyObject<MediaInfo>(overSpecTarget) ?? overSpecTarget;
        }

        /// <summary>
        /// 视频客户端播放旋转：发布上传前先对本地旋转缓存路径做哈希比对（已有则补挂片元、不调 CBB）；仅缺失时再调用 CBB 写入同一本地产物路径。
        /// </summary>
        public OverSpecCode VideoRotationProtocolConversion(List<PlayListData> playListDatas, CancellationTokenSource cancelToken, PublishPreprocessCallback progressCallback, ref string errorMsg)
        {
            // Only VIDEO widgets with a source and an angle that normalizes to a non-zero
            // 90-degree step take part.
            List<WidgetData> widgetsNeedRotate = EnumerateVideoWidgets(playListDatas)
                .Where(w => RotationAngleHelper.NormalizeToStep90(w.RotationAngle) != 0)
                .ToList();
            int total = widgetsNeedRotate.Count;
            if (total == 0)
            {
                return OverSpecCode.Success;
            }

            // Widgets whose output path cannot be resolved (missing source, no MD5) are not
            // counted. When every other widget is cached, the batch runs without the semaphore,
            // and ProcessVideoRotationWidgets reports such widgets as Error_RotateFailed.
            int cbbRotatePendingCount = CountWidgetsNeedingCbbRotate(widgetsNeedRotate);

            // Stage A 若全部命中旋转缓存则不调用 CBB，无需等待转码信号量（避免无意义排队）。
            if (cbbRotatePendingCount == 0)
            {
                return ProcessVideoRotationWidgets(widgetsNeedRotate, total, cancelToken, progressCallback, ref errorMsg);
            }

            progressCallback?.Invoke(PublishMediaProgress.WaitingRotate());
            try
            {
                NLogHelper.LogDebug(LogModuleType.VideoSplit, $"VideoSplit TestCase6: Waiting for transcoding semaphore (rotate operation), widgetCount={cbbRotatePendingCount}");
                // A cancellation during the wait surfaces as OperationCanceledException; that path
                // returns the cancel code without calling ReleaseTranscoding.
                PublichTaskManager.GetInstance().WaitForTranscodingAsync(cancelToken.Token);
                NLogHelper.LogDebug(LogModuleType.VideoSplit, "VideoSplit TestCase6: Acquired transcoding semaphore (rotate operation)");
            }
            catch (OperationCanceledException)
            {
#pragma warning disable CA2254
                NLogHelper.LogDebug(LogModuleType.VideoSplit, "VideoSplit TestCase6: Rotate task cancelled while waiting for semaphore");
#pragma warning restore CA2254
                return OverSpecCode.Error_TransCodeCancel;
            }

            // Once the wait has passed, the finally releases the semaphore whatever the processing
            // returns or throws.
            try
            {
                return ProcessVideoRotationWidgets(widgetsNeedRotate, total, cancelToken, progressCallback, ref errorMsg);
            }
            finally
            {
                NLogHelper.LogDebug(LogModuleType.VideoSplit, "VideoSplit TestCase6: Releasing transcoding semaphore (rotate operation)");
                PublichTaskManager.GetInstance().ReleaseTranscoding();
            }
        }

        /// <summary>
        /// Each widget's MD5 is resolved here and again in ProcessVideoRotationWidgets, and a
        /// media-store miss means hashing the whole file each time.
        /// </summary>
        private static int CountWidgetsNeedingCbbRotate(List<WidgetData> widgetsNeedRotate)
        {
            int count = 0;
            foreach (WidgetData widget in widgetsNeedRotate)
            {
                if (TryGetVideoRotateOutPath(widget, out string outPath) && !File.Exists(outPath))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Rotates widgets one at a time and stops at the first failure or cancellation, returning
        /// its code; widgets handled before that keep their new paths. completed counts cache hits
        /// and fresh rotations alike and drives the progress reports.
        /// </summary>
        private OverSpecCode ProcessVideoRotationWidgets(
            List<WidgetData> widgetsNeedRotate,
            int total,
            CancellationTokenSource cancelToken,
            PublishPreprocessCallback progressCallback,
            ref string errorMsg)
        {
            int completed = 0;
            progressCallback?.Invoke(PublishMediaProgress.Rotating(0));
            foreach (WidgetData widget in widgetsNeedRotate)
            {
                // Cancellation is checked before each widget, so a cancel arriving after the last
                // widget has finished still returns Success.
                if (cancelToken.IsCancellationRequested)
                {
                    return OverSpecCode.Error_TransCodeCancel;
                }

                int rotateAngle = RotationAngleHelper.NormalizeToStep90(widget.RotationAngle);
                if (rotateAngle == 0)
                {
                    continue;
                }

                try
                {
                    string inputVideo = widget.OriginalDataSource;
                    if (string.IsNullOrEmpty(inputVideo) || !File.Exists(inputVideo))
                    {
                        NLogHelper.LogError(
                            LogModuleType.Program,
                            $"[MediaTransform] publish rotate sourceMissing uuid={widget.Uuid} path={inputVideo}",
                            null);
                        return OverSpecCode.Error_RotateFailed;
                    }

                    string md5 = ResolveSourceMd5PreferMediaStore(inputVideo);
                    if (string.IsNullOrEmpty(md5))
                    {
                        NLogHelper.LogError(
                            LogModuleType.Program,
                            $"[MediaTransform] publish rotate noMd5 uuid={widget.Uuid} path={inputVideo}",
                            null);
                        return OverSpecCode.Error_RotateFailed;
                    }

                    // Path.GetExtension keeps the leading dot, for example ".mp4", so the rotated
                    // file keeps the source's container.
                    string postfix = Path.GetExtension(inputVideo);
                    string rotFileName = ImageTransformStateHelper.BuildVideoRotateFileName(md5, rotateAngle, postfix);
                    // The false form gives the final cache path and the true form below gives the
                    // temporary one. Only the final path is tested for a cache hit, so a
                    // half-written temp file is never reused.
                    string outPath = CommonFolderHelper.GetVideoRotatePath(md5, rotFileName, false);
                    if (string.IsNullOrEmpty(outPath))
                    {
                        NLogHelper.LogError(
                            LogModuleType.Program,
                            $"[MediaTransform] publish rotate emptyOutPath uuid={widget.Uuid}",
                            null);
                        return OverSpecCode.Error_RotateFailed;
                    }

                    // On a cache hit the widget is repointed without calling the native rotate.
                    if (File.Exists(outPath))
                    {
                        ApplyRotatedWidgetPath(widget, outPath);
                        NLogHelper.LogInfo(
                            LogModuleType.Program,
                            $"[MediaTransform] publish rotate cacheHit uuid={widget.Uuid} out={outPath}");
                        int n = ++completed;
                        ReportRotateProgress(progressCallback, n, total);
                        continue;
                    }

                    string tempPath = CommonFolderHelper.GetVideoRotatePath(md5, rotFileName, true);
                    if (string.IsNullOrEmpty(tempPath))
                    {
                        NLogHelper.LogError(
                            LogModuleType.Program,
                            $"[MediaTransform] publish rotate emptyTempPath uuid={widget.Uuid}",
                            null);
                        return OverSpecCode.Error_RotateFailed;
                    }

                    // Any leftover temp file from an earlier run is removed before the native call
                    // writes to that path.
                    FileHelper.TryDeleteFile(tempPath);
                    // The return code comes back from this call. The callback only forwards
                    // progress and, when the token is cancelled, asks the native side to cancel.
                    int ret = CbbOfSpecMedia.Instance.nRotateVideoExp(
                        inputVideo,
                        rotateAngle,
                        2,
                        tempPath,
                        (code, res) =>
                        {
                            string payload = Marshal.PtrToStringUTF8(res);
                            NLogHelper.LogDebug(
                                LogModuleType.Program,
                                $"[MediaTransform] publish rotate cb uuid={widget.Uuid} code={code} payload={payload}");

                            // completed is captured here and holds the number of widgets finished
                            // before this one; Handle combines it with total to scale the inner
                            // progress.
                            VideoRotationCbbCallback.Handle(
                                code,
                                payload,
                                completed,
                                total,
                                rotateInternal => progressCallback?.Invoke(PublishMediaProgress.Rotating(rotateInternal)),
                                cancelToken.IsCancellationRequested,
                                () =>
                                {
                                    CbbOfSpecMedia.Instance.nCancelMediaTranscoding(true, (int _, IntPtr _) =>
                                    {
                                    });
                                });
                        });

                    // Cancellation takes precedence over the return code: the temp file is removed
                    // and the cancel code is returned even if the rotation succeeded.
                    if (cancelToken.IsCancellationRequested || VideoRotationCbbCallback.IsUserCancel(ret))
                    {
                        FileHelper.TryDeleteFile(tempPath);
                        return OverSpecCode.Error_TransCodeCancel;
                    }

                    // Success needs both a zero code and a temp file on disk.
                    if (ret != 0 || !File.Exists(tempPath))
                    {
                        FileHelper.TryDeleteFile(tempPath);
                        NLogHelper.LogError(
                            LogModuleType.Program,
                            $"[MediaTransform] publish rotate fail uuid={widget.Uuid} angle={rotateAngle} ret={ret}",
                            null);
                        return OverSpecCode.Error_RotateFailed;
                    }

                    // The rename publishes the finished file under the final name. If it fails,
                    // the temp file is removed and the batch stops.
                    if (!FileHelper.RenameFile(tempPath, outPath))
                    {
                        FileHelper.TryDeleteFile(tempPath);
                        NLogHelper.LogError(
                            LogModuleType.Program,
                            $"[MediaTransform] publish rotate moveFail uuid={widget.Uuid} temp={tempPath} out={outPath}",
                            null);
                        return OverSpecCode.Error_RotateFailed;
                    }

                    ApplyRotatedWidgetPath(widget, outPath);
                    NLogHelper.LogInfo(
                        LogModuleType.Program,
                        $"[MediaTransform] publish rotate ok uuid={widget.Uuid} out={outPath}");
                    int done = ++completed;
                    ReportRotateProgress(progressCallback, done, total);
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(
                        LogModuleType.Program,
                        $"[MediaTransform] publish rotate exception uuid={widget.Uuid}",
                        ex);
                    return OverSpecCode.Error_RotateFailed;
                }
            }

            return OverSpecCode.Success;
        }

        /// <summary>
        /// Must build the same path as ProcessVideoRotationWidgets, using the same MD5 lookup,
        /// angle step, extension and naming helper. If the two drift apart,
        /// CountWidgetsNeedingCbbRotate misjudges cache hits and the semaphore is taken or skipped
        /// for the wrong batches.
        /// </summary>
        private static bool TryGetVideoRotateOutPath(WidgetData widget, out string outPath)
        {
            outPath = string.Empty;
            string inputVideo = widget.OriginalDataSource;
            if (string.IsNullOrEmpty(inputVideo) || !File.Exists(inputVideo))
            {
                return false;
            }

            string md5 = ResolveSourceMd5PreferMediaStore(inputVideo);
            if (string.IsNullOrEmpty(md5))
            {
                return false;
            }

            int rotateAngle = RotationAngleHelper.NormalizeToStep90(widget.RotationAngle);
            string postfix = Path.GetExtension(inputVideo);
            string rotFileName = ImageTransformStateHelper.BuildVideoRotateFileName(md5, rotateAngle, postfix);
            outPath = CommonFolderHelper.GetVideoRotatePath(md5, rotFileName, false);
            return !string.IsNullOrEmpty(outPath);
        }

        /// <summary>
        /// Setting the angle to 0 marks the widget as done, so a later enumeration in the same
        /// publish does not rotate it again. DataSource gets the bare file name, and FileSize is
        /// refreshed from the new file.
        /// </summary>
        private static void ApplyRotatedWidgetPath(WidgetData widget, string outPath)
        {
            widget.OriginalDataSource = outPath;
            widget.DataSource = Path.GetFileName(outPath);
            SyncWidgetFileSizeFromPath(widget);
            widget.RotationAngle = 0;
        }

        /// <summary>
        /// Reports the just-finished item as step completed-1 at inner progress 100. With total 4
        /// and completed 2 it calls ComputeSchedule(1, 4, 100); Math.Max keeps the step at 0 if
        /// completed is 0.
        /// </summary>
        private static void ReportRotateProgress(PublishPreprocessCallback progressCallback, int completed, int total)
        {
            double scheduleReported = VideoRotationCbbCallback.ComputeSchedule(Math.Max(0, completed - 1), total, 100);
            progressCallback?.Invoke(PublishMediaProgress.Rotating(scheduleReported));
        }

        /// <summary>
        /// U 盘导出的 PL 预处理需求（不调用转码 CBB，仅复用发布前的规格判定）。
        /// </summary>
        public UDiskPreprocessNeed EvaluateUDiskPreprocessNeed(
            IReadOnlyList<PlayListData> playListDatas,
            brireria.Core.Device.Model.Device.DeviceModel deviceModel)
        {
            try
            {
                // Null playlists are dropped, and a null argument becomes an empty list, which
                // returns None.
                List<PlayListData> playLists = playListDatas?
                    .Where(p => p != null)
                    .Cast<PlayListData>()
                    .ToList() ?? new List<PlayListData>();
                if (playLists.Count == 0)
                {
                    return UDiskPreprocessNeed.None;
                }

                // The rotation need is decided from the angles alone, without checking the
                // rotation cache.
                bool needsRotate = EnumerateVideoWidgets(playLists)
                    .Any(w => RotationAngleHelper.NormalizeToStep90(w.RotationAngle) != 0);

                bool needsTranscode = false;
                // Runs the same probe and rule check as publishing, stopping at the first
                // over-spec playlist. As in publishing, this queries the device and adds to the
                // instance caches.
                foreach (PlayListData playListData in playLists)
                {
                    ProgramData programData = new ProgramData();
                    if (!GetMediaInfo(playListData, deviceModel, ref programData))
                    {
                        continue;
                    }

                    ProgramData overSpecProgramData = new ProgramData();
                    if (IsOverSpec(programData, ref overSpecProgramData))
                    {
                        needsTranscode = true;
                        break;
                    }
                }

                return new UDiskPreprocessNeed
                {
                    NeedsRotate = needsRotate,
                    NeedsTranscode = needsTranscode
                };
            }
            catch (Exception ex)
            {
                // Any exception yields the conservative answer, so the export still preprocesses.
                NLogHelper.LogWarn(
                    LogModuleType.UDiskPlayExport,
                    "[UDiskPlayExport] EvaluateUDiskPreprocessNeed failed, conservative NeedsPreprocess=true: " + ex.Message);
                return UDiskPreprocessNeed.ConservativeNeedsPreprocess;
            }
        }

        /// <summary>
        /// Lazy iterator over every VIDEO widget with a non-null source, tolerating null playlists,
        /// scenes, pages, collections and containers. Within each scene, loose page widgets come
        /// before container widgets. It walks the live objects on each enumeration, so a widget
        /// repointed by an earlier stage is seen with its new path.
        /// </summary>
        private static IEnumerable<WidgetData> EnumerateVideoWidgets(List<PlayListData> playListDatas)
        {
            foreach (PlayListData playListData in playListDatas)
            {
                if (playListData?.SceneItems == null)
                {
                    continue;
                }

                foreach (SceneData sceneData in playListData.SceneItems)
                {
                    PageData page = sceneData?.Page;
                    if (page == null)
                    {
                        continue;
                    }

                    foreach (WidgetData widget in page.Widgets ?? new System.Collections.ObjectModel.ObservableCollection<WidgetData>())
                    {
                        if (widget?.Type == "VIDEO" && widget.OriginalDataSource != null)
                        {
                            yield return widget;
                        }
                    }

                    foreach (WidgetContainerData container in page.WidgetContainers ?? new System.Collections.ObjectModel.ObservableCollection<WidgetContainerData>())
                    {
                        foreach (WidgetData widget in container?.Contents?.Widgets ?? new System.Collections.ObjectModel.ObservableCollection<WidgetData>())
                        {
                            if (widget?.Type == "VIDEO" && widget.OriginalDataSource != null)
                            {
                                yield return widget;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 构建非分辨率超规格视频的合并转码目标媒体信息。
        /// <para>以原始视频信息为基础，用规格判定的目标容器/编码/帧率/码率替换对应字段。
        /// 分辨率部分由后续nCheckSplitVideoMediaInfo检查确定（保持原始或缩小）。</para>
        /// </summary>
        private static MediaInfo BuildMergedTranscodeTargetForNonResolutionOverSpec(MediaInfo origin, MediaInfo overSpecTarget)
        {
            // Example: an origin of 3840x2160 H264 at 60 fps, with an engine target of H265 at 30
            // fps, gives 3840x2160 H265 at 30 fps. Width and height stay the origin's unless a
            // split check changes them.
            MediaInfo target = Helper.iJsonConvert.CopyObject<MediaInfo>(origin) ?? origin;
            target.Codec = overSpecTarget.Codec;
            target.Postfix = overSpecTarget.Postfix;
            target.FramesPerSecond = overSpecTarget.FramesPerSecond;
            target.ByteRate = overSpecTarget.ByteRate;
            return target;
        }

        /// <summary>
        /// Asks the native split check what size the given media should have. Returns true only
        /// when the answer's width or height differs from the input's, compared as text ignoring
        /// case. A native error, null JSON or any exception gives false with targetMediaInfo null;
        /// an unchanged answer gives false with the answer still set.
        /// </summary>
        private static bool TryGetSplitCheckTargetMediaInfo(string md5FileName, MediaInfo inputMediaInfo, out MediaInfo targetMediaInfo)
        {
            try
            {
                MediaInfo parsedTarget = null;
                // The input is copied before MediaPath is overwritten, so the caller's target
                // keeps its own path.
                MediaInfo currentInput = Helper.iJsonConvert.CopyObject<MediaInfo>(inputMediaInfo) ?? inputMediaInfo;
                currentInput.MediaPath = md5FileName;
                string inputJson = Helper.iJsonConvert.SerializeObject(new MediaInfoJson { mediaInfo = currentInput });

                CbbOfSpecMedia.Instance.nCheckSplitVideoMediaInfo(inputJson, (int code, IntPtr res) =>
                {
                    if (code != 0)
                    {
                        return;
                    }

                    MediaInfoJson mediaInfoJson = Helper.iJsonConvert.DeserializeObject<MediaInfoJson>(Marshal.PtrToStringUTF8(res));
                    parsedTarget = mediaInfoJson?.mediaInfo;
                });

                targetMediaInfo = parsedTarget;
                if (targetMediaInfo == null)
                {
                    return false;
                }

                return !string.Equals(currentInput.Width, targetMediaInfo.Width, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(currentInput.Height, targetMediaInfo.Height, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.VideoSplit, "VideoSplit StageB nCheckSplitVideoMediaInfo exception: " + ex.Message, ex);
                targetMediaInfo = null;
                return false;
            }
        }

        /// <summary>
        /// Writes the transcode request onto the widget: TemporiginalDataSource gets a cache file
        /// name built from the MD5 and the target, and the request's output goes to the temp
        /// convert path. The widget's source fields stay unchanged until VideoConvertForCBB or
        /// VideoTranscode repoint them.
        /// </summary>
        private static void PrepareWidgetTranscoding(WidgetData widget, string md5string, MediaInfo target)
        {
            // The name pattern is MD5-HeightxWidth-ByteRate-Codec-FPS with dots removed, then the
            // Postfix. MD5 "abc", width 3840, height 2160, ByteRate "8000000", Codec "H265", FPS
            // "29.97" and Postfix "mp4" give "abc-2160x3840-8000000-H265-2997.mp4".
            // AddVideoFileForWidgets builds the same pattern, so both paths hit the same cache
            // files.
            string fileName = (md5string + "-" + target.Height + "x" + target.Width + "-" + target.ByteRate + "-" + target.Codec + "-" + target.FramesPerSecond).Replace(".", "") + "." + target.Postfix;
            string outputPath = CommonFolderHelper.GetVideoConvertPath(fileName, true);
            widget.TemporiginalDataSource = fileName;
            widget.specMediaTranscodingReJson = new SpecMediaTranscodingReJson
            {
                mediaInfo = new Brireria.Core.Program.Model.Data.MediaInfo
                {
                    Width = target.Width,
                    Height = target.Height,
                    FPS = target.FramesPerSecond,
                    Postfix = target.Postfix,
                    ByteRate = target.ByteRate,
                    Codec = target.Codec,
                    AudioCodec = target.AudioCodec,
                    IsVFR = target.IsVFR,
                    ChromaSubsampling = target.ChromaSubsampling,
                    BitDepth = target.BitDepth,
                    IsHdr = target.IsHdr,
                },
                InputFilePath = widget.OriginalDataSource.Replace("\\\\","\\"),
                OutputFilePath = outputPath.Replace("\\\\", "\\")
            };
        }

        /// <summary>
        /// 视频片元地址协议转换，调用CBB实现
        /// </summary>

        public OverSpecCode VideoConvertForCBB(List<ProgramData> overSpecProgramDatas, List<PlayListData> playListDatas, CancellationTokenSource cancelToken, PublishPreprocessCallback progressCallback)
        {
            // Matches each playlist to its over-spec program by uuid, gathers that program's
            // OverSpecInfos, and prepares every loose or container VIDEO widget in the playlist
            // that has an entry. Playlists that are not over spec contribute nothing.
            var videoFileList = new List<WidgetData>();
            foreach (var playListData in playListDatas)
            {
                ProgramData? programData = overSpecProgramDatas.FirstOrDefault(x => x.programUuid == playListData.Uuid);
                if (programData != null)
                {
                    List<MediaInfo> mediaInfoList = new List<MediaInfo>();
                    GetMediaInfosForProgramData(programData, ref mediaInfoList);
                    
                    foreach (var SCitem in playListData.SceneItems.Select(SCitem => SCitem.Page))
                    {
                        AddVideoFileForWidgets(ref videoFileList, mediaInfoList, SCitem.Widgets);
                        AddVideoFileForWidgetContainers(ref videoFileList, mediaInfoList, SCitem.WidgetContainers);
                    }

                }
            }
            
            return VideoConvertForCBB(videoFileList, progressCallback, cancelToken);
        }
        /// <summary>
        /// Appends each window's OverSpecInfos, across all pages, to mediaInfoList.
        /// </summary>
        private void GetMediaInfosForProgramData(ProgramData programData, ref List<MediaInfo> mediaInfoList)
        {
            foreach (var pageWindow in programData.PageItems)
            {
                foreach (var wind in pageWindow.PageInfo.WindowInfoList)
                {
                    mediaInfoList.AddRange(wind.OverSpecInfos);
                }
            }
        }

        private void AddVideoFileForWidgetContainers(ref List<WidgetData> videoFileList, List<MediaInfo> mediaInfoList, ObservableCollection<WidgetContainerData> widgetContainers)
        {
            foreach (var item in widgetContainers)
            {
                AddVideoFileForWidgets(ref videoFileList, mediaInfoList, item.Contents.Widgets);
            }
        }
        /// <summary>
        /// For each VIDEO widget with a matching engine entry (by mediaExtend), writes the same
        /// kind of transcode request as PrepareWidgetTranscoding, taken directly from the engine's
        /// media. A source with no MD5 gives an empty prefix, so the name starts with "-".
        /// </summary>
        private void AddVideoFileForWidgets(ref List<WidgetData> videoFileList, List<MediaInfo> mediaInfoList, ObservableCollection<WidgetData> widgets)
        {
            foreach (var widget in widgets)
            {
                if (widget.Type == "VIDEO")
                {
                    MediaInfo? mediainfo = mediaInfoList.FirstOrDefault(x => x.mediaExtend == widget.Uuid.ToString());
                    if (mediainfo != null)
                    {
                        //TemporiginalDataSource 是传输列表中的文件名、这里预设一个文件名规则，替换掉传输列表中的文件名
                        var originalMd5 = ResolveSourceMd5PreferMediaStore(widget.OriginalDataSource) ?? string.Empty;

                        string fileName = (originalMd5 + "-" + mediainfo.Height + "x" + mediainfo.Width + "-" + mediainfo.ByteRate + "-" + mediainfo.Codec + "-" + mediainfo.FramesPerSecond).Replace(".", "") + "." + mediainfo.Postfix;
                        string tempVideoPath = CommonFolderHelper.GetVideoConvertPath(fileName, true);
                        widget.TemporiginalDataSource = fileName;
                        //转码所需的参数
                        widget.specMediaTranscodingReJson =new SpecMediaTranscodingReJson();
                        widget.specMediaTranscodingReJson.mediaInfo = new Brireria.Core.Program.Model.Data.MediaInfo();
                        widget.specMediaTranscodingReJson.mediaInfo.Width = mediainfo.Width;
                        widget.specMediaTranscodingReJson.mediaInfo.Height = mediainfo.Height;
                        widget.specMediaTranscodingReJson.mediaInfo.FPS = mediainfo.FramesPerSecond;
                        widget.specMediaTranscodingReJson.mediaInfo.Postfix = mediainfo.Postfix;
                        widget.specMediaTranscodingReJson.mediaInfo.AudioCodec = mediainfo.AudioCodec;
                        widget.specMediaTranscodingReJson.mediaInfo.IsVFR = mediainfo.IsVFR;
                        widget.specMediaTranscodingReJson.mediaInfo.ChromaSubsampling = mediainfo.ChromaSubsampling;
                        widget.specMediaTranscodingReJson.mediaInfo.BitDepth = mediainfo.BitDepth;
                        widget.specMediaTranscodingReJson.mediaInfo.IsHdr = mediainfo.IsHdr;
                        widget.specMediaTranscodingReJson.mediaInfo.ByteRate = mediainfo.ByteRate;
                        widget.specMediaTranscodingReJson.mediaInfo.Codec = mediainfo.Codec;
                        widget.specMediaTranscodingReJson.InputFilePath = widget.OriginalDataSource.Replace("\\\\", "\\");
                        widget.specMediaTranscodingReJson.OutputFilePath = tempVideoPath.Replace("\\\\", "\\");
                        videoFileList.Add(widget);
                    }
                }
            }
        }

        /// <summary>
        /// Splits the prepared widgets into cache hits, which are repointed at once, and misses.
        /// The misses are deduplicated, transcoded in one pass under the shared semaphore, and the
        /// results are copied to their duplicates. An empty miss list returns Success without
        /// touching the semaphore.
        /// </summary>
        internal OverSpecCode VideoConvertForCBB(List<WidgetData> videoFileList, PublishPreprocessCallback progressCallback,CancellationTokenSource cancelToken)
        {
            var videoFileListOri = new List<WidgetData>();
            foreach (var item in videoFileList)
            {
                //判断转码后的资源是否缓存，如果存在则直接使用
                if (FileHelper.IsExistVideoConvertFile(item.TemporiginalDataSource))
                {
                    item.DataSource = item.TemporiginalDataSource;
                    item.OriginalDataSource = CommonFolderHelper.GetVideoConvertPath(item.TemporiginalDataSource, false);
                    SyncWidgetFileSizeFromPath(item);
                    NLogHelper.LogInfo(LogModuleType.Overspec, "超规格视频转码命中缓存，fileName=" + item.TemporiginalDataSource + ", cachePath=" + item.OriginalDataSource);
                    continue;
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.Overspec, "超规格视频转码缓存未命中，准备转码，fileName=" + item.TemporiginalDataSource + ", sourcePath=" + item.OriginalDataSource);
                    videoFileListOri.Add(item);
                }
            }
            if (videoFileListOri.Count == 0)
            {
                return OverSpecCode.Success;
            }

            // 相同原视频、相同转码目标只提交一次 CBB 转码，之后把成功产物同步回所有等价视频片元，避免并发写同一临时文件。
            List<WidgetData> uniqueVideos = DeduplicateVideosBySourceAndTranscodeTarget(videoFileListOri);
            OverSpecCode result;
            try
            {
                progressCallback?.Invoke(PublishMediaProgress.WaitingTranscode());
                NLogHelper.LogDebug(LogModuleType.VideoSplit, $"VideoSplit TestCase6: Waiting for transcoding semaphore (transcode operation), " +
                    $"videoCount={uniqueVideos.Count} (raw={videoFileListOri.Count})");
                // As in the rotation stage, a cancellation during the wait throws
                // OperationCanceledException, which the outer catch turns into the cancel code
                // without releasing.
                PublichTaskManager.GetInstance().WaitForTranscodingAsync(cancelToken.Token);
                NLogHelper.LogDebug(LogModuleType.VideoSplit, "VideoSplit TestCase6: Acquired transcoding semaphore (transcode operation)");
                try
                {
                    result = VideoTranscode(uniqueVideos, progressCallback, cancelToken);
                    // Propagation happens only on success; on failure the equivalent widgets keep
                    // their source paths.
                    if (result == OverSpecCode.Success)
                    {
                        PropagateTranscodeResultToEquivalentWidgets(uniqueVideos, videoFileListOri);
                    }
                }
                catch (OperationCanceledException)
                {
#pragma warning disable CA2254
                    NLogHelper.LogDebug(LogModuleType.VideoSplit, "VideoSplit TestCase7: Transcode operation cancelled, calling nCancelMediaTranscoding");
#pragma warning restore CA2254
                    NLogHelper.LogInfo(LogModuleType.Overspec, "超规格视频转码操作已被取消");
                    PublichTaskManager.GetInstance().ReleaseTranscoding();
#pragma warning disable CA2254
                    NLogHelper.LogDebug(LogModuleType.VideoSplit, "VideoSplit TestCase7: Transcoding semaphore released after cancel");
#pragma warning restore CA2254
                    return OverSpecCode.Error_TransCodeCancel;
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.Overspec, "超规格视频转码异常", ex);
                    PublichTaskManager.GetInstance().ReleaseTranscoding();
                    return OverSpecCode.Error_TransCodeFailed;
                }
            }
            catch (OperationCanceledException)
            {
#pragma warning disable CA2254
                NLogHelper.LogDebug(LogModuleType.VideoSplit, "VideoSplit TestCase6: Transcode task cancelled while waiting for semaphore");
#pragma warning restore CA2254
                return OverSpecCode.Error_TransCodeCancel;
            }

            NLogHelper.LogDebug(LogModuleType.VideoSplit, "VideoSplit TestCase6: Releasing transcoding semaphore (transcode operation)");
            // Reached for Success and for failure codes returned by VideoTranscode, so each
            // acquired wait is released exactly once.
            PublichTaskManager.GetInstance().ReleaseTranscoding();
            return result;
        }

        /// <summary>
        /// Keeps the first widget for each key, in input order. Widgets with an empty key are
        /// always kept, so each of them is transcoded separately.
        /// </summary>
        private static List<WidgetData> DeduplicateVideosBySourceAndTranscodeTarget(List<WidgetData> videos)
        {
            // 以“原视频路径 + 转码目标规格”为等价键对重复片元做折叠，保证 CBB 只被调用一次
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            List<WidgetData> unique = new List<WidgetData>(videos.Count);
            foreach (WidgetData video in videos)
            {
                string key = BuildTranscodeDedupeKey(video);
                if (string.IsNullOrEmpty(key))
                {
                    unique.Add(video);
                    continue;
                }

                if (seen.Add(key))
                {
                    unique.Add(video);
                }
            }
            return unique;
        }

        /// <summary>
        /// 将转码产物同步到文件相同但实例不同的片元，避免各自重复转码。
        /// </summary>
        private static void PropagateTranscodeResultToEquivalentWidgets(List<WidgetData> uniqueTranscoded, List<WidgetData> allPending)
        {
            // For each pending widget, finds the first unique widget with the same key and copies
            // its DataSource, OriginalDataSource and TemporiginalDataSource. Widgets with an empty
            // key, or that are themselves the transcoded one, are left alone. The search is linear
            // for each widget.
            foreach (WidgetData item in allPending)
            {
                string key = BuildTranscodeDedupeKey(item);
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                WidgetData source = uniqueTranscoded.FirstOrDefault(u =>
                    string.Equals(BuildTranscodeDedupeKey(u), key, StringComparison.Ordinal));
                if (source == null || ReferenceEquals(source, item))
                {
                    continue;
                }

                item.DataSource = source.DataSource;
                item.OriginalDataSource = source.OriginalDataSource;
                item.TemporiginalDataSource = source.TemporiginalDataSource;
                SyncWidgetFileSizeFromPath(item);
            }
        }

        /// <summary>
        /// The key is the normalized input path plus every target field written into the request,
        /// joined by U+001F so adjacent fields cannot run together. Slashes become backslashes and
        /// the path is upper-cased, so "c:/v/a.mp4" and "C:\V\A.MP4" with the same target share a
        /// key. A missing request, path or media info gives an empty key.
        /// </summary>
        private static string BuildTranscodeDedupeKey(WidgetData video)
        {
            SpecMediaTranscodingReJson rep = video.specMediaTranscodingReJson;
            if (rep == null)
            {
                return string.Empty;
            }

            string inputPath = (rep.InputFilePath ?? video.OriginalDataSource ?? string.Empty)
                .Replace('/', '\\')
                .Trim();
            if (string.IsNullOrEmpty(inputPath))
            {
                return string.Empty;
            }

            Brireria.Core.Program.Model.Data.MediaInfo mediaInfo = rep.mediaInfo;
            if (mediaInfo == null)
            {
                return string.Empty;
            }

            return string.Join('\u001F',
                inputPath.ToUpperInvariant(),
                mediaInfo.Width ?? string.Empty,
                mediaInfo.Height ?? string.Empty,
                mediaInfo.FPS ?? string.Empty,
                mediaInfo.ByteRate ?? string.Empty,
                mediaInfo.Codec ?? string.Empty,
                mediaInfo.Postfix ?? string.Empty,
                mediaInfo.AudioCodec ?? string.Empty,
                mediaInfo.IsVFR ? "1" : "0",
                mediaInfo.ChromaSubsampling ?? string.Empty,
                mediaInfo.BitDepth.ToString(),
                mediaInfo.IsHdr ? "1" : "0");
        }

        /// <summary>
        /// Transcodes the list in order and stops at the first failure; earlier widgets keep their
        /// new outputs. A cancelled token throws OperationCanceledException out of this method, and
        /// VideoConvertForCBB handles it.
        /// </summary>
        private OverSpecCode VideoTranscode(List<WidgetData> videoFileList, PublishPreprocessCallback progressCallback, CancellationTokenSource cancelToken)
        {
            OverSpecCode overSpecCode = OverSpecCode.Success;
            int num = 0;
            double schedule = 0;
            var counts = 0;

            foreach (WidgetData videoFile in videoFileList)
            {
                // 检查是否需要取消操作
                cancelToken.Token.ThrowIfCancellationRequested();

                counts++;
                //多线程转码和资源延迟的情况，此处需再检查下文件是否有直接存在的情况
                if (FileHelper.IsExistVideoConvertFile(videoFile.TemporiginalDataSource))
                {
                    videoFile.OriginalDataSource = CommonFolderHelper.GetVideoConvertPath(videoFile.TemporiginalDataSource, false);
                    videoFile.DataSource = videoFile.TemporiginalDataSource;
                    SyncWidgetFileSizeFromPath(videoFile);
                    NLogHelper.LogInfo(LogModuleType.Overspec, "超规格视频转码二次检查命中缓存，fileName=" + videoFile.TemporiginalDataSource + ", cachePath=" + videoFile.OriginalDataSource);
                    num = counts * 100;
                    schedule = VideoRotationCbbCallback.ComputeSchedule(counts, videoFileList.Count, 0);
                    progressCallback?.Invoke(PublishMediaProgress.Transcoding(schedule));
                }
                else
                {
                    string mediaInfoStr = Helper.iJsonConvert.SerializeObject(videoFile.specMediaTranscodingReJson);
                    //CBB提供上传的输出路径需要是唯一的、不然可能上传出现异常问题
                    FileHelper.TryDeleteFile(videoFile.specMediaTranscodingReJson.OutputFilePath);

                    overSpecCode = TranscodingExp(mediaInfoStr, num, schedule, counts, videoFileList, progressCallback, cancelToken);
                    if (overSpecCode == OverSpecCode.Success)
                    {
                        // The true form is the temp output the request wrote to; the false form is
                        // the final path that cache hits also point widgets at. The rename moves
                        // the finished file from one to the other.
                        string oldFilePath = CommonFolderHelper.GetVideoConvertPath(videoFile.TemporiginalDataSource, true);
                        string newFilePath = CommonFolderHelper.GetVideoConvertPath(videoFile.TemporiginalDataSource, false);
                        if (FileHelper.RenameFile(oldFilePath, newFilePath))
                        {
                            videoFile.DataSource = videoFile.TemporiginalDataSource;
                            videoFile.OriginalDataSource = newFilePath;
                            SyncWidgetFileSizeFromPath(videoFile);
                            NLogHelper.LogInfo(LogModuleType.Overspec, $"超规格视频转码产物搬运成功，fileName={videoFile.TemporiginalDataSource}, tempPath={oldFilePath}, dstPath={newFilePath}");
                        }
                        else
                        {
                            NLogHelper.LogError(LogModuleType.Overspec, $"超规格视频转码产物搬运失败，fileName={videoFile.TemporiginalDataSource}, tempPath={oldFilePath}, tempExists={File.Exists(oldFilePath)}, dstPath={newFilePath}, dstExists={File.Exists(newFilePath)}");
                            // A failed move counts as a transcode failure: the temp output is
                            // deleted and the remaining widgets are not attempted.
                            overSpecCode = OverSpecCode.Error_TransCodeFailed;
                            FileHelper.DeleteVideoConvertTempFile(videoFile.TemporiginalDataSource);
                            break;
                        }
                    }
                    else
                    {
                        //转码失败或者取消了转码任务
                        NLogHelper.LogError(LogModuleType.Overspec, "超规格视频转码失败or取消");
                        // On a native failure or cancel the temp output is deleted and the loop
                        // stops; the returned code tells the two cases apart.
                        FileHelper.DeleteVideoConvertTempFile(videoFile.TemporiginalDataSource);
                        break;
                    }
                }
            }
            
            return overSpecCode;
        }
        /// <summary>
        /// Starts one native transcode and blocks in WaitForFlag until the callback sets Flag to 1.
        /// Progress and result come only from the callback: "100" marks completion, other integers
        /// are progress, and non-numeric text or a non-zero code is a failure. Flag is captured by
        /// the callback and passed by ref, so the wait sees the callback's writes.
        /// </summary>
        private OverSpecCode TranscodingExp(string mediaInfoStr, int num, double schedule, int counts, List<WidgetData> videoFileListTemp, PublishPreprocessCallback progressCallback, CancellationTokenSource cancelToken)
        {
            int Flag = 0;
            OverSpecCode overSpecCode = OverSpecCode.Success;
            CbbOfSpecMedia.Instance.nSpecMediaTranscodingExp(mediaInfoStr, (int code, IntPtr res) =>
            {
                if (code == 0)
                { // resTemp 是从 CBB 调用中获取到的字符串
                    string resTemp = Marshal.PtrToStringUTF8(res);

                    // 检查 resTemp 是否可以转换为整数
                    if (int.TryParse(resTemp, out int temp))
                    {
                        // Example: the third video (counts 3) at 40 percent gives num 240 and
                        // calls ComputeSchedule(2, total, 40); for the first video num is the raw
                        // percentage.
                        num = counts == 1 ? temp : (counts - 1) * 100 + temp;
                        schedule = VideoRotationCbbCallback.ComputeSchedule(counts - 1, videoFileListTemp.Count, temp);
                        progressCallback?.Invoke(PublishMediaProgress.Transcoding(schedule));
                        if (resTemp == "100")
                        {
                            Flag = 1;
                        }
                    }
                    else
                    {
                        NLogHelper.LogError(LogModuleType.Overspec, "转换失败，无法将resTemp转换为整数 " + resTemp);
                        overSpecCode = OverSpecCode.Error_TransCodeFailed;
                        Flag = 1;
                    }

                }
                else
                {
                    NLogHelper.LogError(LogModuleType.Overspec, $"nSpecMediaTranscodingExp Failed code = {code}");
                    overSpecCode = OverSpecCode.Error_TransCodeFailed;
                    // The cancel value from OverSpecInterfaceErrorCode is reported as a user
                    // cancel; any other non-zero code stays a failure.
                    if (code == (int)OverSpecInterfaceErrorCode.Error_TransCodeCancel)
                    {
                        overSpecCode = OverSpecCode.Error_TransCodeCancel;
                    }

                    Flag = 1;
                }

                // 检查是否需要取消操作
                if (cancelToken.IsCancellationRequested)
                {
                    NLogHelper.LogDebug(LogModuleType.VideoSplit, "VideoSplit TestCase7: Cancellation requested in transcode callback, calling nCancelMediaTranscoding");
                    // 立即调用CBB的取消接口
                    CbbOfSpecMedia.Instance.nCancelMediaTranscoding(true, (int c, IntPtr data) =>
                    {
                        // 回调不需要处理
                    });
                    NLogHelper.LogDebug(LogModuleType.VideoSplit, "VideoSplit TestCase7: nCancelMediaTranscoding called for transcode operation");
                }
            });
            // Waits for Flag to equal 1; the last two arguments bound the wait.
            WaitForFlag.WaitForSomeFlag(1, ref Flag, 1000, 3600);

            return overSpecCode;
        }


        /// <summary>
        /// 图片地址协议转换函数，将图片进行转码
        /// </summary>
        public void PicTranscodingProtocolConversion(List<PlayListData> playListDatas)
        {
            // Walks every scene page of every playlist, converting loose and container PICTURE
            // widgets in place.
            foreach (var playListData in playListDatas)
            {
                foreach (var SCitem in playListData.SceneItems.Select(SCitem => SCitem.Page))
                {
                    PicTranscodingProtocolConversionForWidgets(SCitem.Widgets);
                    PicTranscodingProtocolConversionForWidgetContainers(SCitem.WidgetContainers);
                }
            }
        }
        private void PicTranscodingProtocolConversionForWidgets(ObservableCollection<WidgetData> widgetDatas)
        {
            foreach (var widgetData in widgetDatas)
            {
                if (widgetData.Type == "PICTURE")
                {

                    string key = widgetData.OriginalDataSource;
                    // The first caller for a path inserts a new lock with count 1; a concurrent
                    // caller increments the count and gets the same lock object.
                    var lockInfo = FileLocks.AddOrUpdate(key, (new object(), 1), (_, oldValue) => (oldValue.Mutex, oldValue.RefCount + 1));
                    try
                    {
                        lock (lockInfo.Mutex)
                        {
                            PicTranscoding(widgetData);
                        }
                    }
                    finally
                    {
                        // On leaving, the entry is removed and put back with one less user if
                        // others still hold it, merged with any count a newcomer added in the
                        // meantime. Example: A and B share a path (count 2). A leaves, removes 2
                        // and re-adds 1; B leaves, removes 1, and no entry remains.
                        if (FileLocks.TryRemove(key, out var removedInfo))
                        {
                            if (removedInfo.RefCount > 1)
                            {
                                FileLocks.AddOrUpdate(key, (removedInfo.Mutex, removedInfo.RefCount - 1), (_, existingValue) => (existingValue.Mutex, existingValue.RefCount + (removedInfo.RefCount - 1)));
                            }
                        }
                    }
                }
            }
        }
        private void PicTranscodingProtocolConversionForWidgetContainers(ObservableCollection<WidgetContainerData> widgetContainerDatas)
        {
            foreach (var item in widgetContainerDatas)
            {
                PicTranscodingProtocolConversionForWidgets(item.Contents.Widgets);
            }
        }
        /// <summary>
        /// Resizes one picture to the size ImageHelper picks and repoints the widget at the result;
        /// Size.Empty leaves the widget untouched. The output sits under the final convert path as
        /// source MD5 plus extension, with no size in the name, so an existing file there is reused
        /// as is.
        /// </summary>
        private void PicTranscoding(WidgetData widgetData)
        {
            if (widgetData.Type == "PICTURE")
            {
                string oldMD5String = FileManager.GetMD5WithFilePath(widgetData.OriginalDataSource, false);
                string oldFileExtension = Path.GetExtension(widgetData.OriginalDataSource);
                string oldMD5WithExtension = oldMD5String + oldFileExtension;
                System.Drawing.Size newFilePicSize = ImageHelper.GetTargetPicSize(widgetData.OriginalDataSource);
                if (System.Drawing.Size.Empty == newFilePicSize)
                {
                    return;
                }
                NLogHelper.LogInfo(LogModuleType.Overspec, widgetData.OriginalDataSource + " 准备开始图片转码 " + oldMD5WithExtension);
                string fileName = oldMD5WithExtension;

                string outputPath = string.IsNullOrEmpty(fileName) ? "" :
                     CommonFolderHelper.GetVideoConvertPath(fileName, false);

                //判断图片转码后的临时文件是否已经存在，存在则代表是上次转码的残留临时文件，则直接复用
                if (string.IsNullOrEmpty(fileName) || !FileHelper.IsExistFile(outputPath))
                {
                    NLogHelper.LogInfo(LogModuleType.Overspec, widgetData.OriginalDataSource + " 开始图片转码 " + outputPath);
                    ImageHelper.ResizeImage(widgetData.OriginalDataSource, outputPath, newFilePicSize.Width, newFilePicSize.Height);
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.Overspec, widgetData.OriginalDataSource + " 图片转码缓存文件已存在 " + outputPath);
                }

                // 只有确实转换后的文件才能覆盖
                if (FileHelper.IsExistFile(outputPath))
                {
                    widgetData.DataSource = oldMD5WithExtension;
                    widgetData.OriginalDataSource = outputPath;
                    SyncWidgetFileSizeFromPath(widgetData);
                }
            }
        }

        /// <summary>
        /// 视频转码后需刷新文件大小，避免片元仍沿用转码前的文件长度。
        /// </summary>
        public static void RefreshPlayListFileSizesAfterTranscoding(IEnumerable<PlayListData> playListDatas)
        {
            // Each playlist recomputes its own size after widget FileSize values have been
            // updated.
            foreach (PlayListData playListData in playListDatas)
            {
                playListData.UpdateOwnFileSize();
            }
        }

        /// <summary>
        /// 地址转换/转码改写宽高或容器后，必须按新文件重算 FileSize；否则真实媒体通知、上传与发布列表会仍沿用转码前大小。
        /// </summary>
        private static void SyncWidgetFileSizeFromPath(WidgetData widgetData)
        {
            // A blank or missing path keeps the old FileSize.
            if (string.IsNullOrWhiteSpace(widgetData.OriginalDataSource) || !FileHelper.IsExistFile(widgetData.OriginalDataSource))
            {
                return;
            }

            widgetData.FileSize = FileManager.GetFileSizeByFilePath(widgetData.OriginalDataSource);
        }

        /// <summary>
        /// Tries the media store's MD5 first; on a miss or a store exception the whole file is
        /// hashed, and the warning is logged in both cases. A blank path returns null, which every
        /// caller treats as a reason to skip or fail.
        /// </summary>
        private static string ResolveSourceMd5PreferMediaStore(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return null;
            }
            try
            {
                MediaStoreDataAccess mediaStore = new MediaStoreDataAccess();
                var md5FromStore = mediaStore.TryGetMd5ByFilePath(filePath);
                if (!string.IsNullOrEmpty(md5FromStore))
                {
                    return md5FromStore;
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Program, "查询媒体库 Md5 异常，将回退整文件计算 path=" + filePath, ex);
            }

            NLogHelper.LogWarn(LogModuleType.Program, "媒体库未命中 Md5，回退整文件计算 path=" + filePath);
            return FileManager.GetMD5WithFilePath(filePath, true);
        }

        /// <summary>
        /// 获取设备是否支持同步播放功能
        /// </summary>
        /// <param name="deviceModel"></param>
        /// <returns></returns>
        private bool IsSupportSync(brireria.Core.Device.Model.Device.DeviceModel deviceModel)
        {
            // Sync is reported only when the config allows it and the device currently has it
            // enabled; the device is queried only when the config allows it.
            bool IsSupportSync = false;
            if (deviceModel.SFConfig != null)
            {
                IsSupportSync = deviceModel.SFConfig.ConfigInfo.SyncPlay;
            }

            if (IsSupportSync)
            {
                IsSupportSync = GetSyncPlay(deviceModel);
            }
            return IsSupportSync;
        }

        /// <summary>
        /// 获取设备当前是否开启了同步播放功能
        /// </summary>
        /// <param name="deviceModel"></param>
        /// <returns></returns>
        private bool GetSyncPlay(brireria.Core.Device.Model.Device.DeviceModel deviceModel)
        {
            //先从本次设备连接中获取
            var obj = new brireria.Core.Device.DeviceControlRepositories(deviceModel).PlayRepository?.GetSyncPlay();
            if (null == obj)
            {
                NLogHelper.LogError("GetSyncPlay return == null");
                return false;
            }
            if (!obj.IsSuccess)
            {
                NLogHelper.LogError("GetSyncPlay obj.IsSuccess == false");
                return false;
            }
            var syncplay = obj.Data;
            if (null != syncplay)
            {
                NLogHelper.LogInfo($"GetSyncPlay success syncplay.enable={syncplay.enable}");
                return syncplay.enable;
            }
            NLogHelper.LogError($"GetSyncPlay failed");
            return false;
        }


        /// <summary>
        /// Returns "V1.0" unless the config supports the player version and the device returns a
        /// value.
        /// </summary>
        private string GetPlayVersion(brireria.Core.Device.Model.Device.DeviceModel deviceModel)
        {
            string playVersion = "V1.0";
            if (!IsSupportPlayVersion(deviceModel))
            {
                NLogHelper.LogError("UnSupport PlayVersion");
                return playVersion;
            }
            
            var obj = new brireria.Core.Device.DeviceControlRepositories(deviceModel).PlayRepository?.GetPlayVersion();
            if (null == obj)
            {
                NLogHelper.LogError("GetPlayVersion return == null");
                return playVersion;
            }
            if (!obj.IsSuccess)
            {
                NLogHelper.LogError("GetPlayVersion obj.IsSuccess == false");
                return playVersion;
            }
            var version = obj.Data;
            if (null != version)
            {
                NLogHelper.LogInfo("GetPlayVersion success syncplay.enable=" + version.Value);
                playVersion = version.Value;
                return playVersion;
            }
            NLogHelper.LogError($"GetPlayVersion failed");
            return playVersion;
        }

        private bool IsSupportPlayVersion(brireria.Core.Device.Model.Device.DeviceModel deviceModel)
        {
            // A null deviceModel or SFConfig counts as unsupported.
            bool IsSupport = false;
            if (deviceModel != null && deviceModel.SFConfig != null)
            {
                IsSupport = deviceModel.SFConfig.ConfigInfo.PlayManager.PlayerVersion;
            }
            return IsSupport;
        }
    }
}
