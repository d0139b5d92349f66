/*
 * Digital clock preview that adds content setters for colors, time, formats, time zone and label
 * text. Each setter passes its value through SetContent, which sends a string as-is and serializes
 * any other object to JSON before setting the named renderer property.
 */
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.qt.widgets
{
    /// <summary>
    /// 数字时钟控件的预览
    /// </summary>
    public class DigitalClockWidgetPreview : WidgetPreviewBase
    {
        /// <summary>
        /// Only forwards to the base constructor; with isCreate true the clock is created in the
        /// renderer, otherwise it is attached by Uuid.
        /// </summary>
        public DigitalClockWidgetPreview(nint containerId, WidgetData widget, bool isCreate = true) : base(containerId, widget, isCreate)
        {
        }

        /// <summary>背景色</summary>
        public int SetBackgroundColor(object value) => SetContent("backgroundColor", value);

        /// <summary>自定义时间</summary>
        public int SetCustomClockTime(object value) => SetContent("customClockTime", value);

        /// <summary>日期时间格式</summary>
        public int SetDataTimeRegular(object value) => SetContent("dateTimeRegular", value);

        /// <summary>字体样式</summary>
        public int SetFontStyle(object value) => SetContent("fontStyle", value);

        /// <summary>GMT 偏移</summary>
        public int SetGMT(object value) => SetContent("gmt", value);

        /// <summary>时区</summary>
        public int SetTimeZone(object value) => SetContent("timeZone", value);

        /// <summary>星期文字</summary>
        public int SetWeekTemplates(object value) => SetContent("weekTemplates", value);

        /// <summary>上午/下午文字</summary>
        public int SetSuffixTemplates(object value) => SetContent("suffixTemplates", value);
    }
}
