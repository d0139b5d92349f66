/*
 * JSON models for folding a long-screen canvas. Each property's JSON name is fixed by
 * JsonProperty, so renaming a C# property does not change the file format. SourceRect holds the
 * source block's pixel rectangle, and LayoutItems holds the areas on each segment.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Brireria.Core.Program.Model.Data
{
    /// <summary>
    /// 长屏折叠：节目画布按设备真实宽高切成 Count 段，LayoutItems 为组件跨越的各段区域
    /// </summary>
    public class FoldModel
    {
        [JsonProperty("uuid")]
        public string Uuid { get; set; }

        [JsonProperty("enable")]
        public bool Enable { get; set; }

        [JsonProperty("count")]
        public int Count { get; set; }

        /// <summary>
        /// HORIZONTAL 或 VERTICAL
        /// </summary>
        [JsonProperty("orientation")]
        public string Orientation { get; set; }

        [JsonProperty("foldWidth")]
        public int FoldWidth { get; set; }

        [JsonProperty("foldHeight")]
        public int FoldHeight { get; set; }

        [JsonProperty("realWidth")]
        public int RealWidth { get; set; }

        [JsonProperty("realHeight")]
        public int RealHeight { get; set; }

        /// <summary>
        /// 组件所在区块在画布上的矩形（像素）
        /// </summary>
        [JsonProperty("sourceRect")]
        public SourceRect SourceRect { get; set; }

        /// <summary>
        /// Starts as an empty list, so a new model, or JSON without layoutItems, never has a null
        /// list.
        /// </summary>
        [JsonProperty("layoutItems")]
        public List<LayoutBase> LayoutItems { get; set; } = new List<LayoutBase>();
    }

    /// <summary>
    /// 画布上的矩形（像素）
    /// </summary>
    public class SourceRect
    {
        [JsonProperty("startX")]
        public int StartX { get; set; }

        [JsonProperty("startY")]
        public int StartY { get; set; }

        [JsonProperty("width")]
        public int Width { get; set; }

        [JsonProperty("height")]
        public int Height { get; set; }
    }
}
