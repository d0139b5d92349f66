/*
 * Web page preview that adds nothing to WidgetPreviewBase; creation, attachment and property sets
 * all come from the base class.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// 网页控件的预览
    /// </summary>
    public class HtmlWidgetPreview : WidgetPreviewBase
    {
        public HtmlWidgetPreview(nint containerId, WidgetData widget, bool isCreate = true) : base(containerId, widget, isCreate)
        {
        }
    }
}
