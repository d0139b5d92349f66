/*
 * Preview of one widget inside a container. The constructor creates the widget in the renderer
 * from GetDefaultContent, or attaches the widget's Uuid to the container when isCreate is false or
 * creation returns null. The resulting id is kept as an unmanaged ANSI pointer, which GetId
 * returns until DeleteWidget sets _deleted. After that GetId returns zero, so the inherited
 * setters address an empty id. Content changes go through SetContent.
 */
using System.Runtime.InteropServices;
using AppPreviewCore;
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt
{
    /// <summary>
    /// 窗口里的一个控件的预览：isCreate 时在渲染器里按控件内容新建，否则沿用控件 uuid 为句柄
    /// </summary>
    public class WidgetPreviewBase : MediaWidgetBase
    {
        private readonly nint _widgetId;
        /// <summary>
        /// 0 while live and 1 once deleted; it is changed only through Interlocked, so one caller
        /// wins the delete.
        /// </summary>
        private int _deleted;

        public WidgetData WidgetData { get; }

        public nint ContainerId { get; }

        public WidgetPreviewBase(nint containerId, WidgetData widget, bool isCreate = true)
        {
            ContainerId = containerId;
            WidgetData = widget;
            var containerText = Marshal.PtrToStringAnsi(containerId) ?? string.Empty;
            // A null id, whether not created or refused by the renderer, falls back to attaching
            // by Uuid.
            string id = isCreate ? PreviewWidgets.CreateWidget(containerText, GetDefaultContent(widget)) : null;
            if (id == null)
            {
                id = widget.Uuid.ToString();
                PreviewWidgets.Attach(id, containerText);
            }
            _widgetId = StringToIntPtr(id);
        }

        /// <summary>新建时交给渲染器的内容：类型、数据源、时长</summary>
        protected virtual string GetDefaultContent(WidgetData widget) => ModelToJson(new Dictionary<string, object>
        {
            { "type", widget.Type },
            { "dataSource", widget.OriginalDataSource },
            { "duration", widget.Duration },
        });

        /// <summary>
        /// The volatile read makes a delete from another thread visible here.
        /// </summary>
        public override nint GetId() => Volatile.Read(ref _deleted) != 0 ? nint.Zero : _widgetId;

        public int SetWidgetDuration(long duration) => PreviewWidgets.Set(IdText, "duration", duration);

        /// <summary>控件所在窗口的布局（控件随窗口）</summary>
        public Layout ContainerLayout => WidgetData.Layout;

        /// <summary>按控件数据重新交给渲染器：类型、数据源、时长</summary>
        public int InitWidget() => SetContent("content", GetDefaultContent(WidgetData));

        /// <summary>换显示的文件（图片、视频缩略图、GIF）；aiGenerated 时渲染器加 AI 水印</summary>
        public int SetWidgetSource(string path, bool aiGenerated)
        {
            // The watermark flag is set before the source, and its result code is ignored.
            PreviewWidgets.Set(IdText, "aiGenerated", aiGenerated);
            return SetContent("dataSource", path);
        }

        /// <summary>控件内容的一项（文本原样，其余转 JSON）</summary>
        protected int SetContent(string property, object value) =>
            PreviewWidgets.Set(IdText, property, value as string ?? ModelToJson(value));

        /// <summary>从渲染器删掉，只删一次</summary>
        public int DeleteWidget()
        {
            // Exchange returns the old value, so a second call returns 0 without destroying again.
            if (Interlocked.Exchange(ref _deleted, 1) != 0)
            {
                return 0;
            }
            // Reads _widgetId directly, because GetId already returns zero at this point.
            return PreviewWidgets.Destroy(Marshal.PtrToStringAnsi(_widgetId) ?? string.Empty);
        }

        /// <summary>删掉没有登记预览的控件：按 id，或在 containerId 窗口里的同 id 控件；删到时为 true</summary>
        public static bool RemoveWidgetById(string uuid, string containerId)
        {
            // An empty uuid gives false without calling the renderer.
            if (string.IsNullOrEmpty(uuid))
            {
                return false;
            }
            // With a container given, the widget must be listed in it; an empty containerId skips
            // this check. Success is a Destroy code of 0.
            if (!string.IsNullOrEmpty(containerId) && !PreviewWidgets.WidgetsOf(containerId).Contains(uuid))
            {
                return false;
            }
            return PreviewWidgets.Destroy(uuid) == 0;
        }
    }
}
