using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Brireria.Core.Program.Models.JsonModel.RichText;

namespace Brireria.Core.Program.Models.JsonModel.WeatherMedia.RealTimeMedia;

/// <summary>
/// 实时数据的 Metadata
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class RealTimeMediaInfo
{
    public DisplayStyle DisplayStyle { get; set; } = new DisplayStyle();

    public TextStyleInfo TextInfo { get; set; } = new TextStyleInfo();
}
