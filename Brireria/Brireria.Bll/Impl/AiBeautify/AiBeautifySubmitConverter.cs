/*
 * Turns a page submit request into one compact Polotno design JSON string. Each layer becomes a
 * child object with id, type, position and size. Image layers also get a src, and text layers get
 * text, font, size and fill colour. The children sit under a single page whose id is the page
 * UUID, inside a design sized to the canvas. If any image cannot be resolved, the whole build ends
 * with an error and no JSON.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brireria.Base.Log;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.AiCommon.Error;

namespace Brireria.Bll.Impl.AiBeautify
{
    /// <summary>把提交的页图层转成云端收的 Polotno 设计 JSON：{width, height, pages:[{id, children}]}。
    /// 本地图片以 data URI 内嵌，网络图片保留地址。</summary>
    public sealed class AiBeautifySubmitConverter
    {
        public async Task<(string? PolotnoJson, AiCommonError? Error)> BuildPolotnoJsonAsync(AiBeautifySubmitRequest request, CancellationToken cancellationToken)
        {
            var children = new JArray();
            foreach (var node in request.Nodes)
            {
                var child = new JObject
                {
                    ["id"] = node.Id,
                    ["type"] = node.Type,
                    ["x"] = node.Left,
                    ["y"] = node.Top,
                    ["width"] = node.Width,
                    ["height"] = node.Height,
                };
                if (node.Src != null)
                {
                    // Images are resolved one at a time and awaited, so local files are read in
                    // sequence. A cancelled token surfaces as an exception from the file read, not
                    // as an error tuple.
                    var src = await ToPolotnoSrcAsync(node.Src, cancellationToken).ConfigureAwait(false);
                    if (src == null)
                    {
                        NLogHelper.LogWarn(LogModuleType.AiBeautify, $"【AiBeautify】Convert image missing pl={request.PlayListUuid} page={request.PageUuid} src={node.Src}");
                        // The first image that cannot be resolved stops the loop, and the layers
                        // built so far are discarded.
                        return (null, new AiCommonError(AiCommonError.UnknownCode, "AiBeautify_Convert_ImageMissing"));
                    }
                    child["src"] = src;
                }
                if (node.Text != null)
                {
                    child["text"] = node.Text;
                    child["fontFamily"] = node.Font;
                    child["fontSize"] = node.FontSize;
                    child["fill"] = node.Color;
                }
                children.Add(child);
            }
            var design = new JObject
            {
                ["width"] = request.CanvasWidth,
                ["height"] = request.CanvasHeight,
                ["pages"] = new JArray(new JObject { ["id"] = request.PageUuid, ["children"] = children }),
            };
            return (design.ToString(Formatting.None), null);
        }

        /// <summary>网络地址原样；本地文件转 data URI；文件不存在为 null。</summary>
        private static async Task<string?> ToPolotnoSrcAsync(string src, CancellationToken cancellationToken)
        {
            // Only http, https and data URIs pass through as they are. Anything else falls to the
            // file branch, including Windows paths (which parse as file URIs) and relative paths.
            if (Uri.TryCreate(src, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == "data"))
            {
                return src;
            }
            if (!File.Exists(src))
            {
                return null;
            }
            // The whole file is read into memory before encoding, so the data URI grows by about a
            // third over the file size.
            var bytes = await File.ReadAllBytesAsync(src, cancellationToken).ConfigureAwait(false);
            // The MIME type comes from the extension alone. An unlisted or missing extension falls
            // back to image/png, so a .tiff file is labelled image/png.
            var mime = Path.GetExtension(src).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                ".webp" => "image/webp",
                _ => "image/png",
            };
            return $"data:{mime};base64,{Convert.ToBase64String(bytes)}";
        }
    }
}
