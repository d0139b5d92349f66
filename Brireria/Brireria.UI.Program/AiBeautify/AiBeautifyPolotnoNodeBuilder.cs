/*
 * Turns the page's supported widgets into AiBeautifyLayer records, one per widget, in ascending
 * container ZOrder so the list runs bottom to top. Pictures become image layers pointing at the
 * widget's OriginalDataSource; every other supported widget becomes a text layer. Each layer's
 * position and size come from its container's Layout, not from the widget.
 */
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Newtonsoft.Json.Linq;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>
/// 把页里美化支持的控件（图片、文本）按窗口位置转成提交云端的图层，按 Z 序自下而上。
/// </summary>
internal static class AiBeautifyPolotnoNodeBuilder
{
    public static IReadOnlyList<AiBeautifyLayer> BuildNodes(SceneData? scene)
    {
        var nodes = new List<AiBeautifyLayer>();
        foreach (var container in scene?.Page?.WidgetContainers.OrderBy(c => c.ZOrder) ?? Enumerable.Empty<WidgetContainerData>())
        {
            var layout = container.Layout;
            foreach (var widget in container.Contents?.Widgets ?? Enumerable.Empty<WidgetData>())
            {
                // A container without a Layout contributes no layers at all, even for supported
                // widgets.
                if (!AiBeautifyWidgetSupport.IsSupported(widget.Type) || layout == null)
                {
                    continue;
                }
                if (string.Equals(widget.Type, "PICTURE", StringComparison.OrdinalIgnoreCase))
                {
                    nodes.Add(new AiBeautifyLayer
                    {
                        Id = widget.Uuid.ToString(), Type = "image", Src = widget.OriginalDataSource,
                        Left = layout.xNum, Top = layout.yNum, Width = layout.widthNum, Height = layout.heightNum,
                    });
                    continue;
                }
                // The metadata is serialized to a JSON tree so the content can be found by path
                // whatever the metadata's concrete type is.
                var metadata = widget.Metadata == null ? null : JToken.FromObject(widget.Metadata);
                // Joins every segs[*].content value at any depth with no separator: segments
                // "Hello" and " world" give "Hello world". An empty result falls back to the
                // widget Name.
                var text = string.Concat(metadata?.SelectTokens("$..segs[*].content").Select(t => (string?)t) ?? Enumerable.Empty<string?>());
                // Font, size and color come from the first text attribute only; any missing link
                // leaves those layer fields null.
                var attribute = widget.GetMetadata<RichTextInfo>()?.Content?.TextAttributes.FirstOrDefault()?.TextInfo;
                nodes.Add(new AiBeautifyLayer
                {
                    Id = widget.Uuid.ToString(), Type = "text", Text = string.IsNullOrEmpty(text) ? widget.Name : text,
                    Font = attribute?.Font?.Family.FirstOrDefault(), FontSize = attribute?.Font?.Size, Color = attribute?.TextColor,
                    Left = layout.xNum, Top = layout.yNum, Width = layout.widthNum, Height = layout.heightNum,
                });
            }
        }
        return nodes;
    }
}
