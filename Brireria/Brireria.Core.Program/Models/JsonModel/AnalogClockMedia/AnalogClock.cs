using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Brireria.Core.Program.Models.JsonModel.AnalogClockMedia;

/// <summary>
/// 模拟时钟的 Metadata
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class AnalogClock
{
    /// <summary>
    /// 时区 ID
    /// </summary>
    public string TimeZone { get; set; }

    /// <summary>
    /// 时区偏移，如 GMT+08:00
    /// </summary>
    public string Gmt { get; set; }

    /// <summary>
    /// 表盘文字
    /// </summary>
    public ClockText Text { get; set; } = new ClockText();

    /// <summary>
    /// 日期
    /// </summary>
    public ClockText Date { get; set; } = new ClockText();
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class ClockText
{
    public TextStyleInfo TextAttributes { get; set; } = new TextStyleInfo();
}
