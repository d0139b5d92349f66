using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Brireria.Core.Program.Models.Enums;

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

    /// <summary>
    /// 显示格式，如 "$yyyy/$MM/$dd&#160;$E&#160;$HH:$mm:$ss"（&#160; 隔开一行内的日期、星期、时间，换行为多行）
    /// </summary>
    public string Regular { get; set; } = "$yyyy/$MM/$dd&#160;$E&#160;$HH:$mm:$ss";

    /// <summary>
    /// 选中的日期格式
    /// </summary>
    public string DateDisplayFormat { get; set; } = "$yyyy/$MM/$dd";

    public ClockLanguageType Language { get; set; }

    /// <summary>
    /// 星期日到星期六的文字
    /// </summary>
    public List<string> WeekTemplates { get; set; } = new List<string>();

    /// <summary>
    /// 星期是否全称
    /// </summary>
    public bool IsFull { get; set; }

    /// <summary>
    /// 上午、下午的文字
    /// </summary>
    public List<string> SuffixTemplates { get; set; } = new List<string>();

    /// <summary>
    /// 固定显示的时间（Unix 毫秒），空为当前时间
    /// </summary>
    public string CustomClockTime { get; set; } = "";
}
