/*
 * Position and size of a widget in a preview callback, read from the short JSON keys x, y, w and
 * h.
 */
using Newtonsoft.Json;

namespace Brireria.UI.Program.qt
{
    /// <summary>
    /// 预览回调里控件的位置与大小（像素）
    /// </summary>
    public class WidgetLayout
    {
        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("w")]
        public double Width { get; set; }

        [JsonProperty("h")]
        public double Height { get; set; }
    }
}
