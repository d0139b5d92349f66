/*
 * JT program text preview that adds nothing to WidgetPreviewBase; creation, attachment and
 * property sets all come from the base class.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// 交通屏（JT）节目的文本控件的预览
    /// </summary>
    public class JtTextWidgetPreview : WidgetPreviewBase
    {
        public JtTextWidgetPreview(nint containerId, WidgetData widget, bool isCreate = true) : base(containerId, widget, isCreate)
        {
        }
    }
}
