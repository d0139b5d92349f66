using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Brireria.Core.Program.Models.JsonModel.WeatherMedia;

/// <summary>
/// 天气的 Metadata
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class WeatherMediaInfo
{
    public TextStyleInfo TextInfo { get; set; } = new TextStyleInfo();
}
