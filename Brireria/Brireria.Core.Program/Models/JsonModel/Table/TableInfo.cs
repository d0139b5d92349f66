/*
 * Models table content for Newtonsoft camelCase serialization. TableContent holds row heights,
 * column widths, cells that index into a shared TextAttributes list, merged ranges and one table
 * border. TextAttributeComparer decides when two attributes count as the same, so cells with equal
 * styling can share one entry. TableRow, TableColumn and Cell have only constructors with
 * parameters, which Newtonsoft fills from the JSON properties of matching names.
 */
using Newtonsoft.Json;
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

    /// <summary>
    /// Cell.TextAttributeIndex is a position in this list, so removing or reordering entries
    /// changes which style each cell uses.
    /// </summary>
    public List<TextAttribute> TextAttributes { get; set; } = new List<TextAttribute>();

    /// <summary>
    /// 表格的行
    /// </summary>
    public List<TableRow> Rows { get; set; }

    /// <summary>
    /// 表格的列
    /// </summary>
    public List<TableColumn> Columns { get; set; }

    /// <summary>
    /// 单元格（含空格占位）
    /// </summary>
    public List<Cell> Cells { get; set; } = new List<Cell>();

    /// <summary>
    /// 表格边框（取左上角单元格的上边框）
    /// </summary>
    public CellBorder Border { get; set; } = new CellBorder();

    /// <summary>
    /// 合并单元格
    /// </summary>
    public List<MultiCell> MultiCells { get; set; } = new List<MultiCell>();
}

/// <summary>
/// 表格的一行：序号与行高（像素）
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class TableRow
{
    /// <summary>
    /// When building rows, Newtonsoft matches the index and height JSON values to these parameters
    /// by name, ignoring case. TableColumn and Cell are built the same way.
    /// </summary>
    public TableRow(int index, double height)
    {
        Index = index;
        Height = height;
    }

    public int Index { get; set; }

    public double Height { get; set; }
}

/// <summary>
/// 表格的一列：序号与列宽（像素）
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class TableColumn
{
    public TableColumn(int index, double width)
    {
        Index = index;
        Width = width;
    }

    public int Index { get; set; }

    public double Width { get; set; }
}

/// <summary>
/// 单元格：内容与其文字属性在 TextAttributes 中的位置
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class Cell
{
    public Cell(int rowIndex, int colIndex)
    {
        RowIndex = rowIndex;
        ColIndex = colIndex;
    }

    public int RowIndex { get; set; }

    public int ColIndex { get; set; }

    /// <summary>
    /// This starts empty rather than null, so placeholder cells serialize with an empty content
    /// string.
    /// </summary>
    public string Content { get; set; } = string.Empty;

    public int TextAttributeIndex { get; set; }
}

/// <summary>
/// 合并单元格：起始行列与跨度
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class MultiCell
{
    public int RowIndex { get; set; }

    public int ColumnIndex { get; set; }

    public int RowSpan { get; set; }

    /// <summary>
    /// Example: RowIndex 1, ColumnIndex 2, RowSpan 2 and ColumnSpan 3 cover rows 1–2 and columns
    /// 2–4.
    /// </summary>
    public int ColumnSpan { get; set; }
}

/// <summary>
/// 边框颜色（#AARRGGBB）与线型（ReoGrid 线型名）
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class CellBorder
{
    /// <summary>
    /// These defaults mean the border still has a color and a style when the JSON omits them.
    /// </summary>
    public string Color { get; set; } = "#FFFF0000";

    public string Style { get; set; } = "Solid";
}

/// <summary>
/// 单元格字体，字号为像素
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class CellFont
{
    public List<string> Family { get; set; } = new List<string>();

    public float Size { get; set; }

    public bool IsBold { get; set; }

    public bool IsItalic { get; set; }

    public bool IsUnderLine { get; set; }
}

/// <summary>
/// 单元格文字属性相同（字号差小于 0.0001 视为相同）
/// </summary>
public class TextAttributeComparer : IEqualityComparer<TextAttribute>
{
    /// <summary>
    /// This is a shared instance; the comparer holds no state.
    /// </summary>
    public static readonly TextAttributeComparer Default = new TextAttributeComparer();

    public bool Equals(TextAttribute? x, TextAttribute? y)
    {
        if (x == null || y == null)
        {
            // Two nulls are equal; a null and a non-null are not.
            return ReferenceEquals(x, y);
        }

        // Strings compare ordinally and case-sensitively, so #FFFF0000 and #ffff0000 differ. Both
        // non-null sides need Font and Font.Family set, and the family lists must match in order.
        // Example: sizes 12.00001 and 12.00005 are equal.
        return x.BackgroundColor == y.BackgroundColor && x.HorizontalAlignment == y.HorizontalAlignment
               && x.TextColor == y.TextColor && x.VertialAlignment == y.VertialAlignment
               && x.Font.Family.SequenceEqual(y.Font.Family) && x.Font.IsBold == y.Font.IsBold
               && x.Font.IsItalic == y.Font.IsItalic && x.Font.IsUnderLine == y.Font.IsUnderLine
               && Math.Abs(x.Font.Size - y.Font.Size) < 0.0001;
    }

    // 字号有误差容忍，不参与哈希
    public int GetHashCode(TextAttribute obj) => HashCode.Combine(obj.BackgroundColor, obj.TextColor, obj.HorizontalAlignment, obj.VertialAlignment);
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
    public CellFont Font { get; set; }

    /// <summary>
    /// 单元格文字颜色、背景色（#aarrggbb）与对齐（LEFT/CENTER/RIGHT，TOP/CENTER/BOTTOM）（表格）
    /// </summary>
    public string TextColor { get; set; }

    public string BackgroundColor { get; set; }

    public string HorizontalAlignment { get; set; }

    public string VertialAlignment { get; set; }

    /// <summary>
    /// 文字样式（富文本）
    /// </summary>
    public TextStyleInfo TextInfo { get; set; }
}
