using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// 文本控件的预览
    /// </summary>
    public class TextWidgetPreview : WidgetPreviewBase
    {
        public TextWidgetPreview(nint containerId, WidgetData widget, bool isCreate = true) : base(containerId, widget, isCreate)
        {
        }
    }
}
