using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Brireria.Core.Program.Models.JsonModel.DigitalClockMedia;

/// <summary>
/// 数字时钟的 Metadata
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class DigitalClock
{
    /// <summary>
    /// 时区 ID
    /// </summary>
    public string TimeZone { get; set; }

    /// <summary>
    /// 时区偏移，如 GMT+08:00
    /// </summary>
    public string Gmt { get; set; }

    public TextStyleInfo TextAttributes { get; set; } = new TextStyleInfo();
}
