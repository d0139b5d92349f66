/*
 * Holds the weather widget's settings as observable properties for the property panel and
 * serializes them with camelCase names. The static NormalizeRefreshPeriod turns stored periods
 * into milliseconds within the allowed range. SetCodeValue fills in a default city when none is
 * set. SetRegular builds the display format from the chosen items. The setters store values as
 * given, so callers normalize the refresh period before assigning it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Brireria.Base.Uitls.Models;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia.RealTimeMedia;

namespace Brireria.Core.Program.Models.JsonModel.WeatherMedia;

/// <summary>
/// 天气的 Metadata：城市、显示项（格式串 Regular）、温度单位、滚动效果、刷新周期与文字样式；
/// 属性变更时通知（属性面板据此刷新预览并保存）
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class WeatherMediaInfo : ViewModelBase
{
    /// <summary>刷新周期的下限与上限（毫秒）</summary>
    public const long MinRefreshPeriod = 10 * 60 * 1000;
    /// <summary>
    /// 10 * 60 * 1000 is 600,000 ms and 24 * 60 * 60 * 1000 is 86,400,000 ms. Both products fit in
    /// int before widening to long.
    /// </summary>
    public const long MaxRefreshPeriod = 24 * 60 * 60 * 1000;

    /// <summary>城市未设时的默认城市</summary>
    public const string DefaultCityCode = "101010100";
    public const string DefaultCity = "北京";

    /// <summary>
    /// TextInfo, AreaAttribute and Effects are plain auto-properties, so replacing them does not go
    /// through SetProperty. Effects raises its own notifications.
    /// </summary>
    public TextStyleInfo TextInfo { get; set; } = new TextStyleInfo();

    private string _cityNewCode = "";
    public string CityNewCode { get => _cityNewCode; set => SetProperty(ref _cityNewCode, value); }

    public AreaAttribute AreaAttribute { get; set; } = new AreaAttribute();

    private int _weatherSource;
    /// <summary>天气来源（1：城市查询）</summary>
    public int WeatherSource { get => _weatherSource; set => SetProperty(ref _weatherSource, value); }

    /// <summary>
    /// This starts at the 600,000 ms lower bound rather than 0.
    /// </summary>
    private long _refreshPeriod = MinRefreshPeriod;
    /// <summary>刷新周期（毫秒）</summary>
    public long RefreshPeriod { get => _refreshPeriod; set => SetProperty(ref _refreshPeriod, value); }

    private string _regular = "";
    /// <summary>显示格式：选中显示项的名称与格式键，如 "天气:$w 温度:$t"</summary>
    public string Regular { get => _regular; set => SetProperty(ref _regular, value); }

    private List<EnvironmentDataItem>? _disItems;
    public List<EnvironmentDataItem>? DisItems { get => _disItems; set => SetProperty(ref _disItems, value); }

    private string? _temperature;
    /// <summary>当天温度（预览文字，如 "20°~25°"）</summary>
    public string? Temperature { get => _temperature; set => SetProperty(ref _temperature, value); }

    private string? _curTemperature;
    /// <summary>实时温度（预览文字，如 "23°"）</summary>
    public string? CurTemperature { get => _curTemperature; set => SetProperty(ref _curTemperature, value); }

    private TemperatureUnit _temperatureUnit;
    public TemperatureUnit TemperatureUnit { get => _temperatureUnit; set => SetProperty(ref _temperatureUnit, value); }

    private bool _isShowUnit = true;
    /// <summary>温度后显示单位符号（℃/℉），否则只显示 °</summary>
    public bool IsShowUnit { get => _isShowUnit; set => SetProperty(ref _isShowUnit, value); }

    private bool _isShowInOneLine;
    public bool IsShowInOneLine { get => _isShowInOneLine; set => SetProperty(ref _isShowInOneLine, value); }

    public WeatherEffects Effects { get; set; } = new WeatherEffects();

    private int _speedLevel = 1;
    /// <summary>滚动速度档位</summary>
    public int SpeedLevel { get => _speedLevel; set => SetProperty(ref _speedLevel, value); }

    private int _speedPx = 1;
    /// <summary>滚动速度（像素）</summary>
    public int SpeedPx { get => _speedPx; set => SetProperty(ref _speedPx, value); }

    private bool _textAntialiasing;
    /// <summary>文字锐化（关闭抗锯齿）</summary>
    public bool TextAntialiasing { get => _textAntialiasing; set => SetProperty(ref _textAntialiasing, value); }

    private bool _isBoldChecked;
    public bool IsBoldChecked { get => _isBoldChecked; set => SetProperty(ref _isBoldChecked, value); }

    private bool _isItalicChecked;
    public bool IsItalicChecked { get => _isItalicChecked; set => SetProperty(ref _isItalicChecked, value); }

    /// <summary>
    /// 刷新周期规范到 [10 分钟, 24 小时]；旧数据按秒存（小于 1 分钟的按秒算）
    /// </summary>
    public static long NormalizeRefreshPeriod(long refreshPeriod)
    {
        // Positive values under 60,000 are treated as seconds: 900 becomes 900,000 (15 minutes),
        // 30 becomes 30,000 and is then clamped up to 600,000, and 59,999 becomes 59,999,000 and
        // stays. Zero and negative values skip scaling and clamp to 600,000, and values above
        // 86,400,000 clamp down.
        if (refreshPeriod > 0 && refreshPeriod < 60 * 1000)
        {
            refreshPeriod *= 1000;
        }
        return Math.Clamp(refreshPeriod, MinRefreshPeriod, MaxRefreshPeriod);
    }

    /// <summary>
    /// 城市未设时用默认城市（编码未设时一并设上）
    /// </summary>
    public void SetCodeValue()
    {
        // A blank code replaces both the code and the city with the defaults, even if a city name
        // was set.
        if (string.IsNullOrWhiteSpace(CityNewCode))
        {
            CityNewCode = DefaultCityCode;
            AreaAttribute.City = DefaultCity;
            return;
        }
        if (string.IsNullOrWhiteSpace(AreaAttribute.City))
        {
            // With a code but no city name, the default code gets the default name and any other
            // code is copied into City as-is. AreaAttribute must not be null here.
            AreaAttribute.City = CityNewCode == DefaultCityCode ? DefaultCity : CityNewCode;
        }
    }

    /// <summary>
    /// 由选中的显示项生成显示格式（温度单位另行发给预览）
    /// </summary>
    public void SetRegular(List<EnvironmentDataItem> items, bool isJt)
    {
        // Only selected items appear, in list order, joined by single spaces. The default items
        // give "天气:$w 温度:$t 实时温度:$c", and no selection gives an empty string. items must not be
        // null.
        Regular = string.Join(" ", items.Where(i => i.IsSelected).Select(i => $"{i.Name}:{i.Key}"));
    }
}

/// <summary>
/// 天气的地区
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class AreaAttribute
{
    public string City { get; set; } = "";
}

/// <summary>
/// 天气的滚动效果：方向（Static 为静态）、速度、速度按像素或档位
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class WeatherEffects : ViewModelBase
{
    /// <summary>
    /// The defaults are Static movement, speed 1 and speed by pixel turned off.
    /// </summary>
    private MoveType _moveType = MoveType.Static;
    public MoveType MoveType { get => _moveType; set => SetProperty(ref _moveType, value); }

    private float _speed = 1;
    public float Speed { get => _speed; set => SetProperty(ref _speed, value); }

    private bool _speedByPixelEnable;
    public bool SpeedByPixelEnable { get => _speedByPixelEnable; set => SetProperty(ref _speedByPixelEnable, value); }
}

/// <summary>
/// 温度单位
/// </summary>
public enum TemperatureUnit
{
    /// <summary>
    /// The members take the implicit values 0 and 1. Inserting or reordering members changes which
    /// unit a stored number maps to when enums are written as numbers.
    /// </summary>
    Celsius,
    Fahrenheit,
}
