/*
 * Video thumbnail preview that adds nothing to WidgetPreviewBase; creation, attachment and
 * property sets all come from the base class.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// 视频（以缩略图预览）控件的预览
    /// </summary>
    public class VideoThumbWidgetPreview : WidgetPreviewBase
    {
        public VideoThumbWidgetPreview(nint containerId, WidgetData widget, bool isCreate = true) : base(containerId, widget, isCreate)
        {
        }
    }
}
