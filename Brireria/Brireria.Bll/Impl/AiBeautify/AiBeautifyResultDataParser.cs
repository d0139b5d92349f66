using Newtonsoft.Json;
using Brireria.Base.Log;
using Brireria.Core.AiBeautify.Model;

namespace Brireria.Bll.Impl.AiBeautify
{
    /// <summary>云端美化结果：画布尺寸、要下载的字体与图层。</summary>
    public sealed class AiBeautifyResultPayload
    {
        public int Width { get; set; }

        public int Height { get; set; }

        public List<AiBeautifyResultFont> Fonts { get; set; } = new();

        public List<AiBeautifyLayer> Layers { get; set; } = new();
    }

    /// <summary>结果用到的字体：名称与下载地址。</summary>
    public sealed class AiBeautifyResultFont
    {
        public string Name { get; set; } = string.Empty;

        public string Url { get; set; } = string.Empty;
    }

    /// <summary>解析云端历史的 resultData。</summary>
    public static class AiBeautifyResultDataParser
    {
        /// <summary>无法解析或没有图层时为 null。</summary>
        public static AiBeautifyResultPayload? TryParse(string resultJson)
        {
            try
            {
                var payload = JsonConvert.DeserializeObject<AiBeautifyResultPayload>(resultJson,
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                return payload?.Layers?.Count > 0 ? payload : null;
            }
            catch (JsonException ex)
            {
                NLogHelper.LogWarn(LogModuleType.AiBeautify, $"【AiBeautify】resultData parse failed: {ex.Message}");
                return null;
            }
        }
    }
}
