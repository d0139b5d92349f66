using Newtonsoft.Json;

namespace Brireria.Core.Program.Model.Data
{
    /// <summary>
    /// 视频切分出的一段，Name 为片段文件名（md5 + 扩展名），文件在切分目录下
    /// </summary>
    public class VideoSegment
    {
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
