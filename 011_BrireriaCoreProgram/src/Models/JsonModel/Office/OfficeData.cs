using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Brireria.Core.Program.Models.JsonModel.Office;

/// <summary>
/// 文档（Word/Excel/PPT/PDF）的 Metadata
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class OfficeData
{
    /// <summary>
    /// 显示方式（SwitchingType 的名字）
    /// </summary>
    public string Type { get; set; }

    /// <summary>
    /// 每页时长（毫秒；旧数据为秒）
    /// </summary>
    public long OnePageDuration { get; set; }
}
