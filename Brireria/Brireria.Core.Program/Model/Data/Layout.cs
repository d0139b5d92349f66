/*
 * Layout keeps coordinates as text that is either a pixel value or a percentage. Only x, y, width
 * and height go to JSON. The screen size, the pixel getters, the editor limits and the callback
 * are all marked JsonIgnore and exist only in memory. The getters convert percentages against
 * screenWidth or screenHeight.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Program.Model.Data
{
    /// <summary>
    /// 组件、区块的布局：坐标与宽高为像素值或百分比文本（如 "25%"）
    /// </summary>
    public class Layout
    {
        /// <summary>
        /// The lowercase property names are also the JSON names.
        /// </summary>
        [JsonProperty("x")]
        public string x { get; set; }

        [JsonProperty("y")]
        public string y { get; set; }

        [JsonProperty("width")]
        public string width { get; set; }

        [JsonProperty("height")]
        public string height { get; set; }

        /// <summary>
        /// 所在画布的宽（像素），只在本地换算时使用
        /// </summary>
        [JsonIgnore]
        public double screenWidth { get; set; }

        /// <summary>
        /// 所在画布的高（像素），只在本地换算时使用
        /// </summary>
        [JsonIgnore]
        public double screenHeight { get; set; }

        /// <summary>
        /// 坐标与宽高的像素值（百分比按所在画布的宽高换算）
        /// </summary>
        [JsonIgnore]
        public double xNum => ToPixels(x, screenWidth);

        /// <summary>
        /// Each pixel getter recomputes on every read, so a change to y or screenHeight shows at
        /// once.
        /// </summary>
        [JsonIgnore]
        public double yNum => ToPixels(y, screenHeight);

        [JsonIgnore]
        public double widthNum => ToPixels(width, screenWidth);

        [JsonIgnore]
        public double heightNum => ToPixels(height, screenHeight);

        /// <summary>
        /// 属性面板输入的上限（像素）：x、y 不出画布，宽、高不超过画布
        /// </summary>
        [JsonIgnore]
        public int XMax { get; set; }

        [JsonIgnore]
        public int YMax { get; set; }

        [JsonIgnore]
        public int WMax { get; set; }

        [JsonIgnore]
        public int HMax { get; set; }

        /// <summary>
        /// 属性面板改了某一项（"X"/"Y"/"W"/"H" 与新值）后交给编辑器，推到预览并保存
        /// </summary>
        [JsonIgnore]
        public Action<string, int> CallBack { get; set; }

        /// <summary>
        /// Null or empty text gives 0, and unparsable text also gives 0. A percentage scales by
        /// screenSize, so "25%" of 800 gives 200, and with a screenSize of 0 every percentage is 0.
        /// Fractions are kept, so "12.5" stays 12.5.
        /// </summary>
        private static double ToPixels(string value, double screenSize)
        {
            if (string.IsNullOrEmpty(value))
            {
                return 0;
            }

            var text = value.Trim();
            bool isPercent = text.EndsWith("%");
            double.TryParse(text.TrimEnd('%'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number);
            return isPercent ? screenSize * number / 100 : number;
        }

        /// <summary>
        /// Replaces all four text values together. The screen size and the limits are left as they
        /// are.
        /// </summary>
        public void Setxyzwh(string x, string y, string width, string height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }
}
