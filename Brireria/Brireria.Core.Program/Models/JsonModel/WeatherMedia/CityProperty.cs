/*
 * Models the weather widget's city and the results of a city-name lookup. WeatherCityResponse is
 * nested inside CityProperty, so outside code names it CityProperty.WeatherCityResponse.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Brireria.Core.Program.Models.JsonModel.WeatherMedia;

/// <summary>
/// 天气控件的城市
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class CityProperty
{
    public string CityNewCode { get; set; } = "";

    public AreaAttribute AreaAttribute { get; set; } = new AreaAttribute();

    /// <summary>
    /// 天气服务按名称查城市的应答
    /// </summary>
    public class WeatherCityResponse
    {
        /// <summary>
        /// Strings default to empty and lists to new collections, so an omitted field does not
        /// leave null.
        /// </summary>
        public string Code { get; set; } = "";

        public List<WeatherCityMatchItem> CityList { get; set; } = new List<WeatherCityMatchItem>();
    }
}

/// <summary>
/// 查到的一个城市：城市编码、名称、上级城市与完整名称（如 "朝阳, 北京, 中国"）
/// </summary>
public class WeatherCityMatchItem
{
    public string CityCode { get; set; } = "";

    public string City { get; set; } = "";

    public string ParentCity { get; set; } = "";

    public string CityString { get; set; } = "";
}

/// <summary>
/// 城市查询结果列表；StatusCode 为 0 表示成功
/// </summary>
public class WeatherCityMatchListInfo
{
    public int StatusCode { get; set; }

    /// <summary>
    /// Unlike CityProperty, this class and WeatherCityMatchItem have no JsonObject attribute, so
    /// that attribute applies no camelCase naming to them.
    /// </summary>
    public ObservableCollection<WeatherCityMatchItem> WeatherCityMatchList { get; set; } = new ObservableCollection<WeatherCityMatchItem>();
}
