namespace Brireria.Core.Program.Models.JsonModel.WeatherMedia;

/// <summary>
/// 城市查询结果中可选的一项；TypeSource 为天气来源（1：城市查询）
/// </summary>
public class SelectedCityItem
{
    public string City { get; set; } = "";

    public string CityString { get; set; } = "";

    public string CityCode { get; set; } = "";

    public int TypeSource { get; set; }
}
