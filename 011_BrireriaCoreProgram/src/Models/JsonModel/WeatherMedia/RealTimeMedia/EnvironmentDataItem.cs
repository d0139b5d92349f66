namespace Brireria.Core.Program.Models.JsonModel.WeatherMedia.RealTimeMedia;

/// <summary>
/// 天气/环境数据的一个显示项：格式键（如 $t 温度、$c 天气）、名称、是否显示
/// </summary>
public class EnvironmentDataItem
{
    public string Key { get; set; } = "";

    public string Name { get; set; } = "";

    public bool IsSelected { get; set; }
}
