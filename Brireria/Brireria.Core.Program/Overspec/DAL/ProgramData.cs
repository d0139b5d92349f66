/*
 * Data shapes for the over-spec rule engine. A program holds pages, each page holds video windows,
 * and each window holds the media info of its source videos and of their transcode targets. The
 * same tree is passed in and comes back, and the returned copy carries OverSpec and filled
 * OverSpecInfos. MediaInfo keeps width, height, frame rate and byte rate as strings, so readers
 * parse them, as VideoSplitManager does for Width. WindowInfoList, MediaInfos and OverSpecInfos
 * start as empty lists, while PageItems and overSpecErrorCode start as null.
 */
using System.Collections.Generic;

namespace Brireria.Core.Program.Overspec.DAL
{
    /// <summary>
    /// 超规格规则引擎的输入与输出：节目的每页、每个视频窗口及其视频信息。
    /// 引擎返回同样的结构，OverSpec 为是否超规格，各窗口的 OverSpecInfos 为转码目标。
    /// </summary>
    public class ProgramData
    {
        public string programUuid { get; set; }

        public string ProgramName { get; set; }

        public int programId { get; set; }

        /// <summary>
        /// 是否长屏节目
        /// </summary>
        public bool superScreen { get; set; }

        /// <summary>
        /// 设备是否开启同步播放
        /// </summary>
        public bool synchrPlay { get; set; }

        public string ModelId { get; set; }

        public string Platform { get; set; }

        /// <summary>
        /// 设备播放器版本
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Starts as null, so readers such as VideoSplitManager substitute an empty list.
        /// </summary>
        public List<PageItem> PageItems { get; set; }

        /// <summary>
        /// Read from the engine's returned copy: true when the program exceeds device spec.
        /// </summary>
        public bool OverSpec { get; set; }
    }

    public class PageItem
    {
        public PageInfo PageInfo { get; set; }
    }

    public class PageInfo
    {
        public int PageId { get; set; }

        public string pageName { get; set; }

        /// <summary>
        /// Starts as an empty list, but the engine's result may still carry null here, which is why
        /// readers guard it.
        /// </summary>
        public List<WindowInfo> WindowInfoList { get; set; } = new List<WindowInfo>();

        /// <summary>
        /// 本页的窗口吞吐：最多可播的视频窗口数与实际数
        /// </summary>
        public OverSpecThroughput overSpecThroughput { get; set; }
    }

    public class OverSpecThroughput
    {
        /// <summary>
        /// Upper bound of video windows this page may play; ActualWindowCount is the number the
        /// page actually has.
        /// </summary>
        public int maxWindowCount { get; set; }

        public int ActualWindowCount { get; set; }
    }

    /// <summary>
    /// 一个视频窗口：MediaInfos 为原视频信息，OverSpecInfos 为超规格视频的转码目标
    /// </summary>
    public class WindowInfo
    {
        public int WindowId { get; set; }

        public int WindowPriority { get; set; }

        public List<MediaInfo> MediaInfos { get; set; } = new List<MediaInfo>();

        /// <summary>
        /// Each entry is paired with the original of the same mediaExtend when splitting is
        /// decided; only codec, container, frame rate and byte rate are compared.
        /// </summary>
        public List<MediaInfo> OverSpecInfos { get; set; } = new List<MediaInfo>();
    }

    /// <summary>
    /// 视频信息。mediaExtend 带组件 Uuid，用来把引擎结果对回组件。
    /// </summary>
    public class MediaInfo
    {
        public int MediaId { get; set; }

        public string MediaPath { get; set; }

        /// <summary>
        /// Must equal the widget Uuid in its ToString form, or VideoSplitManager cannot pair the
        /// entry with a widget.
        /// </summary>
        public string mediaExtend { get; set; }

        public string mediaReserve { get; set; }

        /// <summary>
        /// Parsed with int.TryParse when splitting; a value that does not parse is treated as not
        /// needing a split.
        /// </summary>
        public string Width { get; set; }

        public string Height { get; set; }

        public string Codec { get; set; }

        public string Postfix { get; set; }

        public string FramesPerSecond { get; set; }

        public string ByteRate { get; set; }

        public string AudioCodec { get; set; }

        public bool IsVFR { get; set; }

        public string ChromaSubsampling { get; set; }

        public int BitDepth { get; set; }

        public bool IsHdr { get; set; }

        /// <summary>
        /// 超规格原因码
        /// </summary>
        public List<int> overSpecErrorCode { get; set; }
    }

    /// <summary>
    /// 引擎的视频信息外层
    /// </summary>
    public class MediaInfoJson
    {
        /// <summary>
        /// ParseMediaInfo deserializes this wrapper and keeps only this inner object.
        /// </summary>
        public MediaInfo mediaInfo { get; set; }
    }
}
