/*
 * A progress message for one page's beautification, addressed by playlist UUID plus page UUID.
 * Which fields carry meaning depends on Kind.
 */
namespace Brireria.Bll.Interface.AiBeautify
{
    /// <summary>单页美化进度。</summary>
    public sealed class AiBeautifyTaskProgressEvent
    {
        public string PlayListUuid { get; set; } = string.Empty;

        public string PageUuid { get; set; } = string.Empty;

        public AiBeautifyTaskProgressKind Kind { get; set; }

        /// <summary>
        /// Meaningful while Kind is Running.
        /// </summary>
        public int StepIndex { get; set; }

        public string? Title { get; set; }

        /// <summary>副标题（云端推送的文案，照原样显示）。</summary>
        public string? Subtitle { get; set; }

        /// <summary>
        /// Meaningful while Kind is Downloading.
        /// </summary>
        public double DownloadPercent { get; set; }

        /// <summary>失败码（Failed 时）。</summary>
        public int? ErrorCode { get; set; }
    }
}
