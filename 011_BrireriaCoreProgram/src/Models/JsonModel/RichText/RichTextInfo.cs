using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Brireria.Core.Program.Models.JsonModel.Table;

namespace Brireria.Core.Program.Models.JsonModel.RichText;

/// <summary>
/// 富文本（含弧形文字）的 Metadata
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class RichTextInfo
{
    public RichTextContent Content { get; set; } = new RichTextContent();
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class RichTextContent
{
    public DisplayStyle DisplayStyle { get; set; } = new DisplayStyle();

    /// <summary>
    /// 各段文字的属性
    /// </summary>
    public List<TextAttribute> TextAttributes { get; set; } = new List<TextAttribute>();
}

/// <summary>
/// 文本类媒体的显示方式
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class DisplayStyle
{
    /// <summary>
    /// SwitchingType 的名字，如 PAGE_SWITCH
    /// </summary>
    public string Type { get; set; }

    public PageSwitchAttributes PageSwitchAttributes { get; set; }
}

/// <summary>
/// 翻页参数
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class PageSwitchAttributes
{
    /// <summary>
    /// 每页停留时长（毫秒；旧数据为秒）
    /// </summary>
    public int RemainDuration { get; set; }
}
