/*
 * Document preview for page images that adds nothing to WidgetPreviewBase; creation, attachment
 * and property sets all come from the base class.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// 文档（Word/Excel/PPT/PDF 的页图）控件的预览
    /// </summary>
    public class DocumentWidgetPreview : WidgetPreviewBase
    {
        public DocumentWidgetPreview(nint containerId, WidgetData widget, bool isCreate = true) : base(containerId, widget, isCreate)
        {
        }
    }
}
