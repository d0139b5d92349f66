/*
 * Weather preview that adds content setters for city, display style, custom format, temperature
 * unit and symbol, font style and sharpening. Each goes through SetContent, which sends a string
 * as-is and serializes any other value to JSON under the named renderer property.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// 天气控件的预览
    /// </summary>
    public class SimpleWeatherWidgetPreview : WidgetPreviewBase
    {
        /// <summary>
        /// Only forwards to the base constructor; isCreate decides between creating in the renderer
        /// and attaching by Uuid.
        /// </summary>
        public SimpleWeatherWidgetPreview(nint containerId, WidgetData widget, bool isCreate = true) : base(containerId, widget, isCreate)
        {
        }

        /// <summary>城市（JSON）</summary>
        public int SetCity(object value) => SetContent("city", value);

        /// <summary>显示样式</summary>
        public int SetDisplayStyle(object value) => SetContent("displayStyle", value);

        /// <summary>自定义显示格式</summary>
        public int SetCustomContent(object value) => SetContent("customContent", value);

        /// <summary>温度单位</summary>
        public int SetTmpUnit(object value) => SetContent("tmpUnit", value);

        /// <summary>温度单位是否显示（show/hide）</summary>
        public int SetTmpSymbol(object value) => SetContent("tmpSymbol", value);

        /// <summary>字体样式</summary>
        public int SetFontStyle(object value) => SetContent("fontStyle", value);

        /// <summary>文字锐化</summary>
        public int SetSharpened(object value) => SetContent("sharpened", value);
    }
}
