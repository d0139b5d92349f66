/*
 * Real-time material preview that adds nothing to WidgetPreviewBase; creation, attachment and
 * property sets all come from the base class.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// 实时素材控件的预览
    /// </summary>
    public class RealTimeWidgetPreview : WidgetPreviewBase
    {
        public RealTimeWidgetPreview(nint containerId, WidgetData widget, bool isCreate = true) : base(containerId, widget, isCreate)
        {
        }
    }
}
