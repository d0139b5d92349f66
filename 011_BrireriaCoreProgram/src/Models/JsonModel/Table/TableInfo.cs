using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Brireria.Core.Program.Models.JsonModel.RichText;

namespace Brireria.Core.Program.Models.JsonModel.Table;

/// <summary>
/// 表格的 Metadata
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class TableInfo
{
    public TableContent Content { get; set; } = new TableContent();
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class TableContent
{
    public DisplayStyle DisplayStyle { get; set; } = new DisplayStyle();

    public List<TextAttribute> TextAttributes { get; set; } = new List<TextAttribute>();

    /// <summary>
    /// 表格的行
    /// </summary>
    public List<JToken> Rows { get; set; }

    /// <summary>
    /// 表格的列
    /// </summary>
    public List<JToken> Columns { get; set; }
}

/// <summary>
/// 一段文字（富文本）或一个单元格（表格）的属性
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class TextAttribute
{
    /// <summary>
    /// 属性编号（Seg.AttributeKey）
    /// </summary>
    public int Key { get; set; }

    /// <summary>
    /// 单元格字体（表格）
    /// </summary>
    public CustomFont Font { get; set; }

    /// <summary>
    /// 文字样式（富文本）
    /// </summary>
    public TextStyleInfo TextInfo { get; set; }
}
