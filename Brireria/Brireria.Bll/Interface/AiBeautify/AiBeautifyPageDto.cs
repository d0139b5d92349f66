/*
 * An immutable, init-only view of one beautified page row, keyed by playlist UUID and page UUID.
 * The two keys default to empty strings rather than null, while TaskId and PageImageMd5 may be
 * null.
 */
using Brireria.Core.AiBeautify.Model;

namespace Brireria.Bll.Interface.AiBeautify
{
    /// <summary>AiBeautifyPage 行的只读快照。</summary>
    public sealed class AiBeautifyPageDto
    {
        public string PlayListUuid { get; init; } = string.Empty;

        public string PageUuid { get; init; } = string.Empty;

        public string? TaskId { get; init; }

        public BeautifyStatus BeautifyStatus { get; init; }

        public int CanRevertToOriginal { get; init; }

        public string? PageImageMd5 { get; init; }

        public AiNotifyState AiNotifyState { get; init; }

        public DateTime CreatedTime { get; init; }
    }
}
