// Stand-in for ReoGrid's style and position types, part of the ReoGrid stub (see Worksheet.cs).
using unvell.ReoGrid.Graphics;

namespace unvell.ReoGrid
{
    public enum WorkbookSettings
    {
        View_ShowSheetTabControl,
        View_ShowHorScroll,
        View_ShowVerScroll,
        View_ShowScrolls,
    }

    public enum ReoGridHorAlign { General, Left, Center, Right }

    public enum ReoGridVerAlign { General, Top, Middle, Bottom }

    public enum BorderLineStyle { None, Solid, Dotted, Dashed, DoubleLine, BoldSolid }

    [Flags]
    public enum BorderPositions { None = 0, Top = 1, Bottom = 2, Left = 4, Right = 8, All = Top | Bottom | Left | Right }

    [Flags]
    public enum PlainStyleFlag : long
    {
        None = 0,
        FontName = 0x1,
        FontSize = 0x2,
        FontStyleBold = 0x4,
        FontStyleItalic = 0x8,
        FontStyleStrikethrough = 0x10,
        FontStyleUnderline = 0x20,
        TextColor = 0x40,
        BackColor = 0x80,
        HorizontalAlign = 0x2000,
        VerticalAlign = 0x4000,
    }

    public readonly record struct CellPosition(int Row, int Col);

    public readonly record struct RangePosition(int Row, int Col, int Rows, int Cols);

    public class RangeBorderStyle
    {
        public RangeBorderStyle()
        {
        }

        public RangeBorderStyle(SolidColor color, BorderLineStyle style)
        {
            Color = color;
            Style = style;
        }

        public SolidColor Color { get; set; } = SolidColor.Black;
        public BorderLineStyle Style { get; set; }
    }

    /// <summary>
    /// The four borders of one cell.
    /// </summary>
    public class CellBorders
    {
        public RangeBorderStyle Top { get; set; } = new();
        public RangeBorderStyle Bottom { get; set; } = new();
        public RangeBorderStyle Left { get; set; } = new();
        public RangeBorderStyle Right { get; set; } = new();
    }

    /// <summary>
    /// A cell's style. Flag tells which fields SetRangeStyles applies.
    /// </summary>
    public class WorksheetRangeStyle
    {
        public PlainStyleFlag Flag { get; set; }
        public SolidColor BackColor { get; set; } = SolidColor.Transparent;
        public SolidColor TextColor { get; set; } = SolidColor.Black;
        public string FontName { get; set; } = "Calibri";
        public float FontSize { get; set; } = 11f;
        public ReoGridHorAlign HAlign { get; set; }
        public ReoGridVerAlign VAlign { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Strikethrough { get; set; }
        public bool Underline { get; set; }

        internal WorksheetRangeStyle Clone() => (WorksheetRangeStyle)MemberwiseClone();

        internal void Apply(WorksheetRangeStyle s)
        {
            if (s.Flag.HasFlag(PlainStyleFlag.FontName)) FontName = s.FontName;
            if (s.Flag.HasFlag(PlainStyleFlag.FontSize)) FontSize = s.FontSize;
            if (s.Flag.HasFlag(PlainStyleFlag.FontStyleBold)) Bold = s.Bold;
            if (s.Flag.HasFlag(PlainStyleFlag.FontStyleItalic)) Italic = s.Italic;
            if (s.Flag.HasFlag(PlainStyleFlag.FontStyleStrikethrough)) Strikethrough = s.Strikethrough;
            if (s.Flag.HasFlag(PlainStyleFlag.FontStyleUnderline)) Underline = s.Underline;
            if (s.Flag.HasFlag(PlainStyleFlag.TextColor)) TextColor = s.TextColor;
            if (s.Flag.HasFlag(PlainStyleFlag.BackColor)) BackColor = s.BackColor;
            if (s.Flag.HasFlag(PlainStyleFlag.HorizontalAlign)) HAlign = s.HAlign;
            if (s.Flag.HasFlag(PlainStyleFlag.VerticalAlign)) VAlign = s.VAlign;
        }
    }

    /// <summary>
    /// A cell that holds data (or is the first of a merged range). Style and Border are the
    /// worksheet's own objects for this position, so changing them changes the sheet.
    /// </summary>
    public class Cell
    {
        internal Cell(int row, int col, WorksheetRangeStyle style, CellBorders border)
        {
            Row = row;
            Column = col;
            Style = style;
            Border = border;
        }

        public int Row { get; }
        public int Column { get; }
        public CellPosition Position => new(Row, Column);
        public object? Data { get; set; }
        public string DisplayText => Data?.ToString() ?? string.Empty;
        public WorksheetRangeStyle Style { get; }
        public CellBorders Border { get; }
        internal int Rowspan { get; set; } = 1;
        internal int Colspan { get; set; } = 1;
        public bool IsMergedCell => Rowspan > 1 || Colspan > 1;
        public int GetRowspan() => Rowspan;
        public int GetColspan() => Colspan;
    }
}

namespace unvell.ReoGrid.IO
{
    public enum FileFormat { _Auto, Excel2007 }
}
