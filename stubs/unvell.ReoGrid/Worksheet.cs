// Stand-in for the ReoGrid spreadsheet library (unvell.ReoGrid), which NuGet doesn't serve here:
// the members that the table helpers call. A worksheet keeps its cells, styles, borders, merged
// ranges, row heights and column widths in memory; ClosedXML reads and writes the xlsx files.
// Sizes are in pixels as in ReoGrid (row 20, column 70 by default).
using System.Text;
using ClosedXML.Excel;
using unvell.ReoGrid.Graphics;

namespace unvell.ReoGrid;

public class ReoGridControl
{
    public Worksheet CurrentWorksheet { get; private set; } = new();

    /// <summary>
    /// View settings (tabs, scroll bars): there is no view, so nothing to do.
    /// </summary>
    public void SetSettings(WorkbookSettings setting, bool value)
    {
    }

    /// <summary>
    /// Format and encoding are ignored here, and the file is always read as xlsx through ClosedXML,
    /// while ReoGrid chooses its reader by the format argument.
    /// </summary>
    public void Load(string path, IO.FileFormat format, Encoding encoding) => CurrentWorksheet = Worksheet.Read(path);

    public void Save(string path) => CurrentWorksheet.Write(path);
}

public class Worksheet
{
    private const ushort DefaultRowHeight = 20, DefaultColumnWidth = 70;
    private readonly Dictionary<(int, int), Cell> _cells = new();
    private readonly Dictionary<(int, int), WorksheetRangeStyle> _styles = new();
    private readonly Dictionary<(int, int), CellBorders> _borders = new();
    private readonly Dictionary<int, ushort> _rowHeights = new(), _columnWidths = new();
    private int _rows = 200, _cols = 100;

    /// <summary>
    /// The last row that holds data, a style or a border; -1 on an empty sheet.
    /// </summary>
    public int MaxContentRow => Positions().Select(p => p.Item1).DefaultIfEmpty(-1).Max();

    public int MaxContentCol => Positions().Select(p => p.Item2).DefaultIfEmpty(-1).Max();

    private IEnumerable<(int, int)> Positions() => _cells.Keys.Concat(_styles.Keys).Concat(_borders.Keys);

    /// <summary>
    /// Null where no cell was created (no data there).
    /// </summary>
    public Cell? GetCell(int row, int col) => _cells.GetValueOrDefault((row, col));

    public void IterateCells(int row, int col, int rows, int cols, bool skipEmptyCells, Func<int, int, Cell?, bool> iterator)
    {
        for (var r = row; r < row + rows; r++)
        for (var c = col; c < col + cols; c++)
        {
            var cell = GetCell(r, c);
            if ((cell != null || !skipEmptyCells) && !iterator(r, c, cell))
            {
                return;
            }
        }
    }

    public WorksheetRangeStyle GetCellStyles(int row, int col) => StyleAt(row, col).Clone();

    public void SetCellData(int row, int col, object? data) => CreateCell(row, col).Data = data;

    public void SetRows(int rows) => Crop(_rows = rows, _cols);

    public void SetCols(int cols) => Crop(_rows, _cols = cols);

    public ushort GetRowHeight(int row) => _rowHeights.GetValueOrDefault(row, DefaultRowHeight);

    public ushort GetColumnWidth(int col) => _columnWidths.GetValueOrDefault(col, DefaultColumnWidth);

    public void SetRowsHeight(int row, int count, ushort height)
    {
        for (var i = row; i < row + count; i++) _rowHeights[i] = height;
    }

    public void SetColumnsWidth(int col, int count, ushort width)
    {
        for (var i = col; i < col + count; i++) _columnWidths[i] = width;
    }

    public void MergeRange(int row, int col, int rows, int cols)
    {
        var cell = CreateCell(row, col);
        cell.Rowspan = rows;
        cell.Colspan = cols;
    }

    public void SetRangeBorders(RangePosition range, BorderPositions positions, RangeBorderStyle style)
    {
        ForEach(range, (r, c) =>
        {
            var b = BorderAt(r, c);
            if (positions.HasFlag(BorderPositions.Top)) b.Top = new RangeBorderStyle(style.Color, style.Style);
            if (positions.HasFlag(BorderPositions.Bottom)) b.Bottom = new RangeBorderStyle(style.Color, style.Style);
            if (positions.HasFlag(BorderPositions.Left)) b.Left = new RangeBorderStyle(style.Color, style.Style);
            if (positions.HasFlag(BorderPositions.Right)) b.Right = new RangeBorderStyle(style.Color, style.Style);
        });
    }

    public void SetRangeStyles(RangePosition range, WorksheetRangeStyle style) => ForEach(range, (r, c) => StyleAt(r, c).Apply(style));

    private static void ForEach(RangePosition range, Action<int, int> action)
    {
        for (var r = range.Row; r < range.Row + range.Rows; r++)
        for (var c = range.Col; c < range.Col + range.Cols; c++)
            action(r, c);
    }

    private WorksheetRangeStyle StyleAt(int row, int col) =>
        _styles.TryGetValue((row, col), out var s) ? s : _styles[(row, col)] = new WorksheetRangeStyle();

    private CellBorders BorderAt(int row, int col) =>
        _borders.TryGetValue((row, col), out var b) ? b : _borders[(row, col)] = new CellBorders();

    private Cell CreateCell(int row, int col) =>
        _cells.TryGetValue((row, col), out var cell) ? cell : _cells[(row, col)] = new Cell(row, col, StyleAt(row, col), BorderAt(row, col));

    private void Crop(int rows, int cols)
    {
        foreach (var key in Positions().Where(p => p.Item1 >= rows || p.Item2 >= cols).ToList())
        {
            _cells.Remove(key);
            _styles.Remove(key);
            _borders.Remove(key);
        }
    }

    internal static Worksheet Read(string path)
    {
        using var book = new XLWorkbook(path);
        // Only the first worksheet of the file is read, while ReoGrid loads every sheet of the
        // workbook.
        var ws = book.Worksheets.First();
        var sheet = new Worksheet();
        foreach (var xc in ws.CellsUsed(XLCellsUsedOptions.All))
        {
            int r = xc.Address.RowNumber - 1, c = xc.Address.ColumnNumber - 1;
            var st = xc.Style;
            var style = sheet.StyleAt(r, c);
            style.FontName = st.Font.FontName;
            style.FontSize = (float)st.Font.FontSize;
            style.Bold = st.Font.Bold;
            style.Italic = st.Font.Italic;
            style.Strikethrough = st.Font.Strikethrough;
            style.Underline = st.Font.Underline != XLFontUnderlineValues.None;
            style.TextColor = ToColor(st.Font.FontColor, SolidColor.Black);
            style.BackColor = st.Fill.PatternType == XLFillPatternValues.None ? SolidColor.Transparent : ToColor(st.Fill.BackgroundColor, SolidColor.Transparent);
            style.HAlign = st.Alignment.Horizontal switch
            {
                XLAlignmentHorizontalValues.Left => ReoGridHorAlign.Left,
                XLAlignmentHorizontalValues.Center => ReoGridHorAlign.Center,
                XLAlignmentHorizontalValues.Right => ReoGridHorAlign.Right,
                _ => ReoGridHorAlign.General,
            };
            style.VAlign = st.Alignment.Vertical switch
            {
                XLAlignmentVerticalValues.Top => ReoGridVerAlign.Top,
                XLAlignmentVerticalValues.Center => ReoGridVerAlign.Middle,
                _ => ReoGridVerAlign.Bottom,
            };
            var b = sheet.BorderAt(r, c);
            b.Top = ToBorder(st.Border.TopBorder, st.Border.TopBorderColor);
            b.Bottom = ToBorder(st.Border.BottomBorder, st.Border.BottomBorderColor);
            b.Left = ToBorder(st.Border.LeftBorder, st.Border.LeftBorderColor);
            b.Right = ToBorder(st.Border.RightBorder, st.Border.RightBorderColor);
            if (!xc.Value.IsBlank && !(xc.Value.IsText && xc.Value.GetText().Length == 0))
            {
                sheet.SetCellData(r, c, xc.Value.IsNumber ? xc.Value.GetNumber() : xc.Value.ToString());
            }
        }

        foreach (var range in ws.MergedRanges)
        {
            sheet.MergeRange(range.FirstCell().Address.RowNumber - 1, range.FirstCell().Address.ColumnNumber - 1,
                range.RowCount(), range.ColumnCount());
        }

        foreach (var row in ws.RowsUsed(XLCellsUsedOptions.All))
        {
            sheet._rowHeights[row.RowNumber() - 1] = (ushort)Math.Round(row.Height * 96 / 72);
        }

        foreach (var col in ws.ColumnsUsed(XLCellsUsedOptions.All))
        {
            sheet._columnWidths[col.ColumnNumber() - 1] = (ushort)Math.Round(col.Width * 7 + 5);
        }

        return sheet;
    }

    internal void Write(string path)
    {
        using var book = new XLWorkbook();
        // Only this one sheet is written, under the name Sheet1, while ReoGrid saves every
        // worksheet of the workbook.
        var ws = book.AddWorksheet("Sheet1");
        foreach (var (r, c) in Positions().Distinct())
        {
            var xc = ws.Cell(r + 1, c + 1);
            var data = GetCell(r, c)?.Data;
            if (data is double or int or float or decimal or long)
            {
                xc.Value = Convert.ToDouble(data);
            }
            else if (data != null)
            {
                xc.Value = data.ToString();
            }

            var s = StyleAt(r, c);
            var st = xc.Style;
            st.Font.FontName = s.FontName;
            st.Font.FontSize = s.FontSize;
            st.Font.Bold = s.Bold;
            st.Font.Italic = s.Italic;
            st.Font.Strikethrough = s.Strikethrough;
            st.Font.Underline = s.Underline ? XLFontUnderlineValues.Single : XLFontUnderlineValues.None;
            st.Font.FontColor = ToXl(s.TextColor);
            if (s.BackColor.A != 0)
            {
                st.Fill.BackgroundColor = ToXl(s.BackColor);
            }

            st.Alignment.Horizontal = s.HAlign switch
            {
                ReoGridHorAlign.Left => XLAlignmentHorizontalValues.Left,
                ReoGridHorAlign.Center => XLAlignmentHorizontalValues.Center,
                ReoGridHorAlign.Right => XLAlignmentHorizontalValues.Right,
                _ => XLAlignmentHorizontalValues.General,
            };
            st.Alignment.Vertical = s.VAlign switch
            {
                ReoGridVerAlign.Top => XLAlignmentVerticalValues.Top,
                ReoGridVerAlign.Middle => XLAlignmentVerticalValues.Center,
                _ => XLAlignmentVerticalValues.Bottom,
            };
            var b = BorderAt(r, c);
            (st.Border.TopBorder, st.Border.TopBorderColor) = (ToXl(b.Top.Style), ToXl(b.Top.Color));
            (st.Border.BottomBorder, st.Border.BottomBorderColor) = (ToXl(b.Bottom.Style), ToXl(b.Bottom.Color));
            (st.Border.LeftBorder, st.Border.LeftBorderColor) = (ToXl(b.Left.Style), ToXl(b.Left.Color));
            (st.Border.RightBorder, st.Border.RightBorderColor) = (ToXl(b.Right.Style), ToXl(b.Right.Color));
        }

        foreach (var cell in _cells.Values.Where(x => x.IsMergedCell))
        {
            ws.Range(cell.Row + 1, cell.Column + 1, cell.Row + cell.Rowspan, cell.Column + cell.Colspan).Merge();
        }

        foreach (var (row, h) in _rowHeights.Where(x => x.Key < _rows)) ws.Row(row + 1).Height = h * 72d / 96;
        foreach (var (col, w) in _columnWidths.Where(x => x.Key < _cols)) ws.Column(col + 1).Width = Math.Max(0, (w - 5) / 7d);
        book.SaveAs(path);
    }

    private static SolidColor ToColor(XLColor color, SolidColor fallback)
    {
        try
        {
            var c = color.Color;
            return new SolidColor(c.A, c.R, c.G, c.B);
        }
        catch (Exception)
        {
            // 主题色等无法直接换算的颜色
            return fallback;
        }
    }

    private static XLColor ToXl(SolidColor c) => XLColor.FromArgb(c.A, c.R, c.G, c.B);

    private static RangeBorderStyle ToBorder(XLBorderStyleValues style, XLColor color) => new(ToColor(color, SolidColor.Black), style switch
    {
        XLBorderStyleValues.None => BorderLineStyle.None,
        XLBorderStyleValues.Dotted => BorderLineStyle.Dotted,
        XLBorderStyleValues.Dashed => BorderLineStyle.Dashed,
        XLBorderStyleValues.Double => BorderLineStyle.DoubleLine,
        XLBorderStyleValues.Thick or XLBorderStyleValues.Medium => BorderLineStyle.BoldSolid,
        _ => BorderLineStyle.Solid,
    });

    private static XLBorderStyleValues ToXl(BorderLineStyle style) => style switch
    {
        BorderLineStyle.None => XLBorderStyleValues.None,
        BorderLineStyle.Dotted => XLBorderStyleValues.Dotted,
        BorderLineStyle.Dashed => XLBorderStyleValues.Dashed,
        BorderLineStyle.DoubleLine => XLBorderStyleValues.Double,
        BorderLineStyle.BoldSolid => XLBorderStyleValues.Medium,
        _ => XLBorderStyleValues.Thin,
    };
}
