/*
 * Defines a weather display item and a factory for the default set. SetWeatherDefault yields six
 * new items, with weather, day temperature and current temperature selected, and wind direction,
 * wind force and humidity off.
 */
namespace Brireria.Core.Program.Models.JsonModel.WeatherMedia.RealTimeMedia;

/// <summary>
/// 天气/环境数据的一个显示项：格式键（如 $w 天气、$t 温度、$c 实时温度）、名称、是否显示
/// </summary>
public class EnvironmentDataItem
{
    public string Key { get; set; } = "";

    public string Name { get; set; } = "";

    public bool IsSelected { get; set; }

    /// <summary>
    /// 温度项的单位文字：℃、℉（显示单位）或 °C、°F（不显示单位）；其他项为 null
    /// </summary>
    public string? UnitStr { get; set; }
}

/// <summary>
/// 天气的显示项
/// </summary>
public static class WeatherRTdataItems
{
    /// <summary>
    /// 默认显示项：天气、当天温度、实时温度、风向、风力、湿度（JT 与其他设备相同）
    /// </summary>
    public static IEnumerable<EnvironmentDataItem> SetWeatherDefault(bool isJt)
    {
        // The method is an iterator, so each enumeration creates fresh objects. Callers that edit
        // IsSelected need to take a list once, or their edits are lost when it is enumerated
        // again.
        yield return new EnvironmentDataItem { Key = "$w", Name = "天气", IsSelected = true };
        yield return new EnvironmentDataItem { Key = "$t", Name = "温度", IsSelected = true, UnitStr = "℃" };
        yield return new EnvironmentDataItem { Key = "$c", Name = "实时温度", IsSelected = true, UnitStr = "℃" };
        yield return new EnvironmentDataItem { Key = "$wd", Name = "风向", IsSelected = false };
        yield return new EnvironmentDataItem { Key = "$ws", Name = "风力", IsSelected = false };
        yield return new EnvironmentDataItem { Key = "$h", Name = "湿度", IsSelected = false };
    }
}
