namespace Config;

/// <summary>
/// 各服务的接口地址
/// </summary>
public class UrlModel
{
    public WeatherUrlModel WeatherUrlModel { get; } = new WeatherUrlModel();
}

/// <summary>
/// 天气服务接口（CommonUrl.WeatherBaseUrl）
/// </summary>
public class WeatherUrlModel
{
    /// <summary>
    /// 按名称查城市：?location=名称&amp;lang=语言&amp;number=最多条数
    /// </summary>
    public string WeatherCityList => CommonUrl.WeatherBaseUrl + "/weather/city/lookup";
}
