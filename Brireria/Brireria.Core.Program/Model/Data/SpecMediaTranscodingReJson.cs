/*
 * Describes one transcoding job for JSON: the file to read, the file to write, the target spec in
 * MediaInfo and an optional horizontal crop. Most spec values are strings, so numbers such as
 * width and fps are sent as text.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Program.Model.Data
{
    /// <summary>
    /// 超规格视频转码请求：源文件、输出文件与目标规格
    /// </summary>
    public class SpecMediaTranscodingReJson
    {
        /// <summary>
        /// Target spec, written under the mediaInfo key.
        /// </summary>
        [JsonProperty("mediaInfo")]
        public MediaInfo mediaInfo { get; set; }

        /// <summary>
        /// Source file to transcode.
        /// </summary>
        [JsonProperty("inputFilePath")]
        public string InputFilePath { get; set; }

        /// <summary>
        /// Path where the transcoded file is written.
        /// </summary>
        [JsonProperty("outputFilePath")]
        public string OutputFilePath { get; set; }

        /// <summary>
        /// 只取源画面从此横坐标起、宽为 mediaInfo.Width 的一段（视频拆分），为空时取整幅画面
        /// </summary>
        [JsonProperty("cropX", NullValueHandling = NullValueHandling.Ignore)]
        public int? CropX { get; set; }
    }

    /// <summary>
    /// 转码目标规格
    /// </summary>
    public class MediaInfo
    {
        /// <summary>
        /// Target width as text. When CropX is set, it is also the width of the cropped strip.
        /// </summary>
        [JsonProperty("width")]
        public string Width { get; set; }

        [JsonProperty("height")]
        public string Height { get; set; }

        [JsonProperty("fps")]
        public string FPS { get; set; }

        [JsonProperty("postfix")]
        public string Postfix { get; set; }

        [JsonProperty("byteRate")]
        public string ByteRate { get; set; }

        [JsonProperty("codec")]
        public string Codec { get; set; }

        [JsonProperty("audioCodec")]
        public string AudioCodec { get; set; }

        /// <summary>
        /// Marks a variable frame rate.
        /// </summary>
        [JsonProperty("isVFR")]
        public bool IsVFR { get; set; }

        [JsonProperty("chromaSubsampling")]
        public string ChromaSubsampling { get; set; }

        /// <summary>
        /// A plain int, unlike the text fields, so it is written as a number.
        /// </summary>
        [JsonProperty("bitDepth")]
        public int BitDepth { get; set; }

        [JsonProperty("isHdr")]
        public bool IsHdr { get; set; }
    }
}
