/*
 * Timer metadata is a single text style, created on construction so TextInfo is non-null by
 * default.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Brireria.Core.Program.Models.JsonModel.TimerMedia;

/// <summary>
/// 计时器的 Metadata
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class TimerMedia
{
    public TextStyleInfo TextInfo { get; set; } = new TextStyleInfo();
}
