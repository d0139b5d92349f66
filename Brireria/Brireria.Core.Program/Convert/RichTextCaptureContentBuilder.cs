/*
 * Builds the compact JSON request for a text capture from the widget's uuid and background, the
 * resolved capture size and the rich-text content.
 */
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brireria.Core.Program.Convert
{
    /// <summary>
    /// 文字生图的请求内容：画面大小、背景色与文字内容
    /// </summary>
    public static class RichTextCaptureContentBuilder
    {
        /// <summary>
        /// Width and height must be integer strings, as GrabTextCaptureLayoutResolver produces
        /// them. int.Parse throws on values such as "25%" or "10.5".
        /// </summary>
        public static string Build(WidgetData widget, RichTextInfo richTextInfo, Layout captureLayout)
        {
            var request = new JObject
            {
                ["uuid"] = widget.Uuid.ToString(),
                ["width"] = int.Parse(captureLayout.width),
                ["height"] = int.Parse(captureLayout.height),
                ["backgroundColor"] = widget.BackgroundColor ?? "#00000000",
                ["content"] = JToken.FromObject(richTextInfo.Content),
            };
            return request.ToString(Formatting.None);
        }
    }
}
