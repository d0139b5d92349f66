/*
 * Base class for preview objects on the canvas. Subclasses supply a native handle through GetId,
 * which is read as an ANSI id string and used as the key for each PreviewWidgets.Set call. Each
 * setter forwards one named property and returns the renderer's result code. Static helpers
 * marshal strings, serialize models to JSON and write a reported duration into a widget's data.
 */
using System.Runtime.InteropServices;
using AppPreviewCore;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Newtonsoft.Json;

namespace Brireria.UI.Program.qt
{
    /// <summary>
    /// 预览画布上的一个窗口或控件（预览渲染器里以 id 文本的句柄标识）：位置、大小、层级、选中、边框、背景音乐、拖动。
    /// 各设置返回渲染器的结果码，0 为成功。
    /// </summary>
    public abstract class MediaWidgetBase
    {
        /// <summary>
        /// A zero handle, as WidgetPreviewBase returns after deletion, makes IdText empty, because
        /// PtrToStringAnsi yields null for zero.
        /// </summary>
        public abstract nint GetId();

        /// <summary>句柄指向的 id 文本</summary>
        protected string IdText => Marshal.PtrToStringAnsi(GetId()) ?? string.Empty;

        public int SetWidgetX(float x) => PreviewWidgets.Set(IdText, "x", x);

        public int SetWidgetY(float y) => PreviewWidgets.Set(IdText, "y", y);

        public int SetWidgetWidth(float width) => PreviewWidgets.Set(IdText, "width", width);

        public int SetWidgetHeight(float height) => PreviewWidgets.Set(IdText, "height", height);

        public int SetWidgetZ(int zOrder) => PreviewWidgets.Set(IdText, "zOrder", zOrder);

        public int SetWidgetSelect(bool select) => PreviewWidgets.Set(IdText, "selected", select);

        public int SetWidgetDragEnable(bool enable) => PreviewWidgets.Set(IdText, "dragEnable", enable);

        /// <summary>
        /// The style is set first and its result code is ignored; the returned code is the border
        /// path's.
        /// </summary>
        public int SetWidgetBorderType(int style, string borderPath)
        {
            PreviewWidgets.Set(IdText, "borderStyle", style);
            return PreviewWidgets.Set(IdText, "borderPath", borderPath);
        }

        public int SetWidgetBorderWidth(int width) => PreviewWidgets.Set(IdText, "borderWidth", width);

        public int SetWidgetBorderScrollSpeed(int speed) => PreviewWidgets.Set(IdText, "borderSpeed", speed);

        public int SetWidgetBorderBackColor(string color) => PreviewWidgets.Set(IdText, "borderBackColor", color);

        public int SetWidgetBorderGraColor(string color) => PreviewWidgets.Set(IdText, "borderGraColor", color);

        /// <summary>边框滚动方向：0 自下而上，1 其它</summary>
        public int SetWidgetBorderDirection(int direction) => PreviewWidgets.Set(IdText, "borderDirection", direction);

        /// <summary>
        /// The enum values 0 and 1 are passed through as the same integers.
        /// </summary>
        public int SetWidgetBorderDirection(WingBorderDirection direction) => SetWidgetBorderDirection((int)direction);

        /// <summary>窗口的背景音乐（播放列表与播放方式）</summary>
        public int SetWidgetBackMusic(AudioListData audioListData) => PreviewWidgets.Set(IdText, "backMusic", ModelToJson(audioListData));

        /// <summary>预览回调报来的时长记到该控件的数据上；返回更新后的控件数据，找不到控件时为 null</summary>
        public static WidgetData UpdateWidgetDuration(DurationCallbackData callbackData)
        {
            // A null callback gives null, the same as an unknown widget.
            if (callbackData == null)
            {
                return null;
            }
            // The preview is looked up by id as a WidgetPreviewBase first; GetWidgetPreview is the
            // fallback.
            var preview = PreviewManager.Instance.GetWidgetPreviewById(callbackData.Id) as WidgetPreviewBase
                          ?? PreviewManager.Instance.GetWidgetPreview(callbackData.Id);
            if (preview?.WidgetData == null)
            {
                return null;
            }
            // The duration is written onto the preview's own WidgetData, and that same object is
            // returned.
            preview.WidgetData.Duration = callbackData.Duration;
            return preview.WidgetData;
        }

        /// <summary>
        /// containerId points to the container's ANSI id; a zero pointer becomes an empty id.
        /// </summary>
        protected static int setWidgetContainerEnable(nint containerId, bool enable) =>
            PreviewWidgets.Set(Marshal.PtrToStringAnsi(containerId) ?? string.Empty, "enable", enable);

        /// <summary>文本转成渲染器收的 ANSI 串（调用方释放）</summary>
        protected static nint StringToIntPtr(string text) => Marshal.StringToHGlobalAnsi(text);

        /// <summary>
        /// Uses Newtonsoft.Json's default settings.
        /// </summary>
        protected static string ModelToJson(object model) => JsonConvert.SerializeObject(model);

        /// <summary>
        /// Null becomes 0; Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        protected static int ToInt32(double? value) => (int)Math.Round(value ?? 0);
    }
}
