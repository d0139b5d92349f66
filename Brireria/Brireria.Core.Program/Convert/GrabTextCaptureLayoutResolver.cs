/*
 * Works out the pixel rectangle for a text capture. It takes the container's layout or the
 * widget's, and converts each value, whether pixels or a percentage of the canvas, into a
 * whole-number pixel string.
 */
using Brireria.Core.Program.Model.Data;
using System.Globalization;

namespace Brireria.Core.Program.Convert
{
    /// <summary>
    /// 文字生图的画面大小：组件所在区块在画布上的像素尺寸
    /// </summary>
    public static class GrabTextCaptureLayoutResolver
    {
        /// <summary>
        /// 区块布局为百分比时按画布尺寸换算；区块没有布局时用组件自己的
        /// </summary>
        public static Layout Resolve(WidgetContainerData container, WidgetData widget)
        {
            // The container's layout is used only when it has a width. Otherwise the widget's own
            // layout is used, even if the container has other values.
            Layout source = container?.Layout?.width != null ? container.Layout : widget.Layout;
            // The screen size is copied so the Layout getters still work on the result.
            var layout = new Layout { screenWidth = source.screenWidth, screenHeight = source.screenHeight };
            layout.Setxyzwh(
                ToPixels(source.x, source.screenWidth),
                ToPixels(source.y, source.screenHeight),
                ToPixels(source.width, source.screenWidth),
                ToPixels(source.height, source.screenHeight));
            return layout;
        }

        private static string ToPixels(string value, double dimension)
        {
            // Null becomes "0". A value that fails to parse also yields 0, because TryParse leaves
            // the number at 0.
            string text = (value ?? "0").Trim();
            bool isPercent = text.EndsWith("%");
            double.TryParse(text.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out double number);
            // For example, "25%" on a width of 1920 gives "480", and "100.7" gives "100". The
            // value is truncated, not rounded.
            return ((int)(isPercent ? number * dimension / 100 : number)).ToString(CultureInfo.InvariantCulture);
        }
    }
}
