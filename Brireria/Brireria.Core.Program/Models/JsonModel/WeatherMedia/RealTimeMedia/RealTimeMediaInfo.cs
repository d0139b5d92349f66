/*
 * Real-time data metadata: the display style and text style are serialized. _height and
 * VisibleLines stay local, filled by the caller and by CalcRTVisible.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Brireria.Core.Program.Models.JsonModel.RichText;

namespace Brireria.Core.Program.Models.JsonModel.WeatherMedia.RealTimeMedia;

/// <summary>
/// 实时数据的 Metadata
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class RealTimeMediaInfo
{
    public DisplayStyle DisplayStyle { get; set; } = new DisplayStyle();

    public TextStyleInfo TextInfo { get; set; } = new TextStyleInfo();

    /// <summary>
    /// 所在区域的高（像素），只在本地使用
    /// </summary>
    [JsonIgnore]
    public int _height;

    /// <summary>
    /// 区域里放得下的行数（按字号），由 CalcRTVisible 算出
    /// </summary>
    [JsonIgnore]
    public int VisibleLines { get; private set; }

    public void CalcRTVisible()
    {
        var size = TextInfo?.Font?.Size ?? 0;
        // This uses integer division. Height 100 with size 30 gives 3. Height 20 with size 30
        // gives 1 through Math.Max. A size of 0 or a missing size gives 0. Set _height first.
        VisibleLines = size > 0 ? Math.Max(1, _height / size) : 0;
    }
}
