/*
 * Handles videos wider than 4096 pixels on devices that can split them. Instead of scaling the
 * whole video down, each one is cut into vertical strips at most 4096 wide, which play side by
 * side. The work has two steps. BuildVideoSplitPreparationDecision sorts video widgets into split
 * candidates, using the original media info, and into those whose codec, container, frame rate or
 * byte rate also changes in the rule engine's transcode targets. SplitVideosAndWriteSegments then
 * probes each video widget's source again, transcodes each strip through the native spec-media
 * library, names it by its MD5 and stores the list in the widget's Segments. Both steps find
 * widgets through EnumerateVideoWidgets and pair data by widget Uuid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Config;
using Brireria.Base.Log;
using Brireria.Base.Overspec;
using Brireria.Base.Uitls;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Overspec.DAL;
using Brireria.Core.Program.Publish;
using MediaInfo = Brireria.Core.Program.Overspec.DAL.MediaInfo;

namespace Brireria.Core.Program.Overspec.VideoSplit
{
    /// <summary>
    /// 支持拆分的设备：宽于 4096 的视频拆成多段并排播放，不再整体缩小
    /// </summary>
    public class VideoSplitManager
    {
        /// <summary>
        /// 设备单段视频的最大宽度
        /// </summary>
        public const int SplitWidth = 4096;

        /// <summary>
        /// 发布前对超规格视频的分类：拆分候选（宽于 SplitWidth）与非分辨率超规格（编码、容器、帧率或码率超规格）
        /// </summary>
        public class VideoSplitPreparationDecision
        {
            /// <summary>
            /// Holds no duplicates, because it is filled from dictionary values that have one entry
            /// per widget Uuid.
            /// </summary>
            public List<string> SplitCandidateWidgetUuids { get; } = new List<string>();

            /// <summary>
            /// Holds no duplicates, because each Uuid is checked with Contains before it is added.
            /// </summary>
            public List<string> NonResolutionOverSpecWidgetUuids { get; } = new List<string>();

            public int SplitCandidateCount => SplitCandidateWidgetUuids.Count;

            public int NonResolutionOverSpecMediaCount => NonResolutionOverSpecWidgetUuids.Count;
        }

        /// <summary>
        /// 按组件 Uuid（MediaInfo.mediaExtend）分类：原视频宽于 SplitWidth 的为拆分候选；
        /// 规格判定的转码目标在编码、容器、帧率或码率上与原视频不同的为非分辨率超规格
        /// </summary>
        public VideoSplitPreparationDecision BuildVideoSplitPreparationDecision(List<PlayListData> playListDatas, List<ProgramData> overSpecProgramDatas, List<MediaInfo> originMediaInfos)
        {
            var decision = new VideoSplitPreparationDecision();
            // Widget Uuids as strings, used to drop origin infos that belong to no video widget in
            // these playlists.
            var widgetUuids = new HashSet<string>(EnumerateVideoWidgets(playListDatas).Select(w => w.Uuid.ToString()));
            // Infos with a null mediaExtend are skipped; when a widget has several infos, the last
            // one in list order wins.
            var origins = originMediaInfos.Where(m => m?.mediaExtend != null && widgetUuids.Contains(m.mediaExtend))
                .GroupBy(m => m.mediaExtend).ToDictionary(g => g.Key, g => g.Last());
            foreach (var origin in origins.Values)
            {
                // Strictly wider only: a width of 7680 is a candidate, 4096 is not, and a width
                // that does not parse is skipped.
                if (int.TryParse(origin.Width, out int width) && width > SplitWidth)
                {
                    decision.SplitCandidateWidgetUuids.Add(origin.mediaExtend);
                }
            }

            // Flattens every transcode target of every program, page and window; null lists are
            // treated as empty.
            var targets = overSpecProgramDatas.SelectMany(p => p.PageItems ?? new List<PageItem>())
                .SelectMany(p => p.PageInfo?.WindowInfoList ?? new List<WindowInfo>())
                .SelectMany(w => w.OverSpecInfos ?? new List<MediaInfo>());
            foreach (var target in targets)
            {
                // A target counts only when its widget has an origin. Comparison ignores case and
                // treats null as empty, and width and height are not compared. For example, codec
                // "H264" against "h264" is equal, but frame rate "60" against "30" marks the
                // widget.
                if (target?.mediaExtend != null && origins.TryGetValue(target.mediaExtend, out MediaInfo origin)
                    && !decision.NonResolutionOverSpecWidgetUuids.Contains(target.mediaExtend)
                    && (!SameText(origin.Codec, target.Codec) || !SameText(origin.Postfix, target.Postfix)
                        || !SameText(origin.FramesPerSecond, target.FramesPerSecond) || !SameText(origin.ByteRate, target.ByteRate)))
                {
                    decision.NonResolutionOverSpecWidgetUuids.Add(target.mediaExtend);
                }
            }
            return decision;
        }

        public void LogVideoSplitPreparationDecision(VideoSplitPreparationDecision decision)
        {
            NLogHelper.LogInfo(LogModuleType.VideoSplit,
                $"VideoSplit decision: splitCandidates=[{string.Join(",", decision.SplitCandidateWidgetUuids)}], " +
                $"nonResolutionOverSpec=[{string.Join(",", decision.NonResolutionOverSpecWidgetUuids)}]");
        }

        /// <summary>
        /// 把仍宽于 SplitWidth 的视频按 SplitWidth 切成竖条，片段以 md5 命名放进拆分目录，写入组件的 Segments
        /// </summary>
        public OverspecManager.OverSpecCode SplitVideosAndWriteSegments(List<PlayListData> playListDatas, CancellationTokenSource cancelToken, PublishPreprocessCallback progressCallback)
        {
            // Materialized so the total count is known for progress reporting.
            List<WidgetData> videos = EnumerateVideoWidgets(playListDatas).ToList();
            for (int index = 0; index < videos.Count; index++)
            {
                WidgetData widget = videos[index];
                // Checked once per widget; cancellation inside a strip is handled by
                // TranscodeSegment.
                if (cancelToken.IsCancellationRequested)
                {
                    return OverspecManager.OverSpecCode.Error_TransCodeCancel;
                }

                // Probes the source file again instead of using the decision; widgets whose probe
                // fails or whose width is at most 4096 keep their Segments as they were.
                MediaInfo info = ParseMediaInfo(widget.OriginalDataSource);
                if (info == null || !int.TryParse(info.Width, out int width) || width <= SplitWidth)
                {
                    continue;
                }

                var segments = new List<VideoSegment>();
                // Ceiling division: a width of 7680 gives (7680+4095)/4096 = 2 strips, and 8193
                // gives 3.
                int count = (width + SplitWidth - 1) / SplitWidth;
                for (int i = 0; i < count; i++)
                {
                    // The temporary name uses the widget Uuid and strip index, so strips of one
                    // widget do not overwrite each other.
                    string tempPath = CommonFolderHelper.GetVideoSplitPath($"{widget.Uuid}_{i}.tmp.{info.Postfix}");
                    // Each strip starts at CropX = i*4096 and is as wide as what remains, capped
                    // at 4096: 7680 gives a 4096-wide strip at 0 and a 3584-wide strip at 4096.
                    // The other media fields are copied from the source.
                    var request = new SpecMediaTranscodingReJson
                    {
                        mediaInfo = new Brireria.Core.Program.Model.Data.MediaInfo
                        {
                            Width = Math.Min(SplitWidth, width - i * SplitWidth).ToString(),
                            Height = info.Height,
                            FPS = info.FramesPerSecond,
                            Postfix = info.Postfix,
                            ByteRate = info.ByteRate,
                            Codec = info.Codec,
                        },
                        InputFilePath = widget.OriginalDataSource,
                        OutputFilePath = tempPath,
                        CropX = i * SplitWidth,
                    };
                    // On failure the temporary file is removed and the whole run stops; earlier
                    // widgets keep the Segments already written to them.
                    if (!TranscodeSegment(request, cancelToken, out bool cancelled))
                    {
                        FileHelper.TryDeleteFile(tempPath);
                        return cancelled ? OverspecManager.OverSpecCode.Error_TransCodeCancel : OverspecManager.OverSpecCode.Error_TransCodeFailed;
                    }

                    // The name comes from the MD5 of the strip's contents, so strips with
                    // identical bytes get the same file name.
                    string name = FileManager.GetMD5WithFilePath(tempPath) + "." + info.Postfix;
                    FileHelper.RenameFile(tempPath, CommonFolderHelper.GetVideoSplitPath(name));
                    segments.Add(new VideoSegment { Name = name });
                    // Percent within this widget is (i+1)*100/count, so two strips report 50 and
                    // then 100; ComputeSchedule combines this with the widget's index and the
                    // total widget count.
                    progressCallback?.Invoke(PublishMediaProgress.Transcoding(VideoRotationCbbCallback.ComputeSchedule(index, videos.Count, (i + 1) * 100 / count)));
                }
                // Segments are replaced only after every strip of this widget has succeeded.
                widget.Segments = segments;
                NLogHelper.LogInfo(LogModuleType.VideoSplit, $"VideoSplit StageC: widget={widget.Uuid} width={width} segments={segments.Count}");
            }
            return OverspecManager.OverSpecCode.Success;
        }

        private static MediaInfo ParseMediaInfo(string path)
        {
            // Set inside the callback; since it is read as soon as the native call returns, it
            // holds only what the callback set by then, and stays null on a non-zero code.
            MediaInfo info = null;
            CbbOfSpecMedia.Instance.nGetSpecMediaInfoParseExp(path, (int code, IntPtr res) =>
            {
                if (code == 0)
                {
                    // A missing wrapper or inner object leaves null, which the caller treats as
                    // not needing a split.
                    info = iJsonConvert.DeserializeObject<MediaInfoJson>(Marshal.PtrToStringUTF8(res))?.mediaInfo;
                }
            });
            return info;
        }

        private static bool TranscodeSegment(SpecMediaTranscodingReJson request, CancellationTokenSource cancelToken, out bool cancelled)
        {
            // The callback sets this to 1 to end the wait below; ok and isCancelled are also
            // written from the callback.
            int flag = 0;
            bool ok = false;
            bool isCancelled = false;
            CbbOfSpecMedia.Instance.nSpecMediaTranscodingExp(iJsonConvert.SerializeObject(request), (int code, IntPtr res) =>
            {
                // Combined with OR so that a cancel code seen in any callback stays recorded.
                isCancelled |= code == (int)OverspecManager.OverSpecInterfaceErrorCode.Error_TransCodeCancel;
                // A non-zero code ends the wait as a failure; a zero code with the text "100" ends
                // it as a success; other zero-code callbacks only continue.
                if (code != 0 || Marshal.PtrToStringUTF8(res) == "100")
                {
                    ok = code == 0;
                    flag = 1;
                }
                // On each callback, a pending cancellation is forwarded to the native library.
                if (cancelToken.IsCancellationRequested)
                {
                    CbbOfSpecMedia.Instance.nCancelMediaTranscoding(true, (int _, IntPtr _) => { });
                }
            });
            // This thread blocks here until the callback sets flag to 1; ok is true only if a
            // success callback came before the wait ended.
            WaitForFlag.WaitForSomeFlag(1, ref flag, 1000, 3600);
            cancelled = isCancelled || cancelToken.IsCancellationRequested;
            // Success also requires the output file to exist on disk.
            return ok && File.Exists(request.OutputFilePath);
        }

        /// <summary>
        /// Null counts as empty, and the comparison ignores case using ordinal rules.
        /// </summary>
        private static bool SameText(string a, string b) => string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);

        private static IEnumerable<WidgetData> EnumerateVideoWidgets(List<PlayListData> playListDatas)
        {
            // Null playlists, scenes without a page and containers without contents are skipped,
            // but Page.Widgets and WidgetContainers must not be null. The result includes only
            // widgets of type "VIDEO" that have a source path.
            return playListDatas.Where(p => p?.SceneItems != null)
                .SelectMany(p => p.SceneItems)
                .Where(s => s?.Page != null)
                .SelectMany(s => s.Page.Widgets.Concat(s.Page.WidgetContainers.SelectMany(c => c.Contents?.Widgets ?? Enumerable.Empty<WidgetData>())))
                .Where(w => w?.Type == "VIDEO" && w.OriginalDataSource != null);
        }
    }
}
