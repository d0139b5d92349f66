using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.Enums;

/// <summary>
/// 文本类媒体的显示方式（DisplayStyle.Type 的名字）
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum SwitchingType
{
    /// <summary>
    /// 翻页
    /// </summary>
    PAGE_SWITCH,

    /// <summary>
    /// 表格翻页
    /// </summary>
    PAGE_SWITCH_TABLE,

    /// <summary>
    /// 静止
    /// </summary>
    STATIC,

    /// <summary>
    /// 滚动
    /// </summary>
    SCROLL,

    Scroll = SCROLL,
    Static = STATIC,
    Switch = PAGE_SWITCH_TABLE,
}
