/*
 * Mutable parameters for submitting one page to beautification. The canvas size and the layer list
 * feed the Polotno JSON build. Nodes defaults to an empty array, so a request with no layers
 * builds a page with no children.
 */
using Brireria.Core.AiBeautify.Model;

namespace Brireria.Bll.Interface.AiBeautify
{
    /// <summary>一页美化的提交参数。</summary>
    public sealed class AiBeautifySubmitRequest
    {
        public string PlayListUuid { get; set; } = string.Empty;

        public string PageUuid { get; set; } = string.Empty;

        public int CanvasWidth { get; set; }

        public int CanvasHeight { get; set; }

        /// <summary>页上的图层（图片、文本）。</summary>
        public IReadOnlyList<AiBeautifyLayer> Nodes { get; set; } = Array.Empty<AiBeautifyLayer>();

        /// <summary>风格 id，"auto" 由云端挑选。</summary>
        public string? StyleId { get; set; }

        public string? CompositionId { get; set; }

        public string? Prompt { get; set; }
    }
}
