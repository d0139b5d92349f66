/*
 * Colorful text preview that adds one setter, for font size, on top of the base class's creation
 * and layout handling.
 */
using AppPreviewCore;
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// 炫彩字控件的预览
    /// </summary>
    public class ColorTextWidgetPreview : WidgetPreviewBase
    {
        public ColorTextWidgetPreview(nint containerId, WidgetData widget, bool isCreate = true) : base(containerId, widget, isCreate)
        {
        }

        /// <summary>
        /// Sends the size to the renderer as-is and returns its code.
        /// </summary>
        public int SetFontSize(int size) => PreviewWidgets.Set(IdText, "fontSize", size);
    }
}
