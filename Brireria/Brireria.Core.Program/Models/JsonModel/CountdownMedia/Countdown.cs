/*
 * Countdown metadata is a single text style, created on construction so it is non-null by default.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Brireria.Core.Program.Models.JsonModel.CountdownMedia;

/// <summary>
/// 倒计时的 Metadata
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class Countdown
{
    public TextStyleInfo TextAttributes { get; set; } = new TextStyleInfo();
}
