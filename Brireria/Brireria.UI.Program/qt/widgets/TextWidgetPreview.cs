/*
 * Text preview that adds one setter, which sends a RichTextContent to the renderer.
 */
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel.RichText;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// 文本控件的预览
    /// </summary>
    public class TextWidgetPreview : WidgetPreviewBase
    {
        /// <summary>
        /// Only forwards to the base constructor; isCreate decides between creating in the renderer
        /// and attaching by Uuid.
        /// </summary>
        public TextWidgetPreview(nint containerId, WidgetData widget, bool isCreate = true) : base(containerId, widget, isCreate)
        {
        }

        /// <summary>换文本内容（段落、字体）</summary>
        public int setSource(RichTextContent content) => SetContent("content", content);
    }
}
