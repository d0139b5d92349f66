/*
 * Table preview that adds one setter, for the table content, on top of the base class.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// 表格控件的预览
    /// </summary>
    public class TableWidgetPreview : WidgetPreviewBase
    {
        /// <summary>
        /// Only forwards to the base constructor; isCreate decides between creating and attaching.
        /// </summary>
        public TableWidgetPreview(nint containerId, WidgetData widget, bool isCreate = true) : base(containerId, widget, isCreate)
        {
        }

        /// <summary>表格内容</summary>
        public int SetSource(object value) => SetContent("source", value);
    }
}
