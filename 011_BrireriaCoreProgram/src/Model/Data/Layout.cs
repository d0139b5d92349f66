using Newtonsoft.Json;

namespace Brireria.Core.Program.Model.Data
{
    /// <summary>
    /// 组件、区块的布局：坐标与宽高为像素值或百分比文本（如 "25%"）
    /// </summary>
    public class Layout
    {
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

        public void Setxyzwh(string x, string y, string width, string height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }
}
