using System.Text;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel.Table;
using Brireria.UI.Program.Helper;
using unvell.ReoGrid;
using Cell = Brireria.Core.Program.Models.JsonModel.Table.Cell;
using Xunit;

namespace Brireria.Tests.UIProgram;

/// <summary>
/// The table panel's file work (WidgetDataOperationHelper over the ReoGrid stub): a table written
/// into a copy of Config/Template.xlsx, read back as the import reads it, and the import's size
/// limit. The editor window and InitTableWidgetDataByFilePath (cell styles in pixels through
/// TableEditWindow.PtToPx, a WPF window) are traced.
/// </summary>
public class TableXlsxTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("brireria-table-").FullName;

    [Fact]
    public void TableToXlsxAndBack_KeepsLastRowAndColumn_AndChecksSizeLimit()
    {
        var file = Path.Combine(_folder, "t.xlsx");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Config", "Template.xlsx"), file);
        var table = new TableInfo();
        table.Content.Rows = Enumerable.Range(0, 3).Select(i => new TableRow(i, 30)).ToList();
        table.Content.Columns = Enumerable.Range(0, 3).Select(i => new TableColumn(i, 90)).ToList();
        // Row 2 and column 2 hold text only at (2, 2): neither (2, 0) nor (0, 2) has a cell.
        table.Content.Cells = [new Cell(0, 0) { Content = "a" }, new Cell(2, 2) { Content = "z" }];
        Assert.True(WidgetDataOperationHelper.InitTableFileFromTableInfo(new WidgetData { Metadata = table }, file));

        var control = new ReoGridControl();
        control.Load(file, unvell.ReoGrid.IO.FileFormat._Auto, Encoding.UTF8);
        Assert.Equal(3, WidgetDataOperationHelper.GetRowCount(control));
        Assert.Equal(3, WidgetDataOperationHelper.GetColCount(control));
        Assert.Equal("z", control.CurrentWorksheet.GetCell(2, 2)!.Data);
        Assert.Equal(30, control.CurrentWorksheet.GetRowHeight(1));

        Assert.False(WidgetDataOperationHelper.IsTableSizeWithinLimit(file, 8, out var rows, out var cols, out var loadFailed));
        Assert.Equal((3, 3, false), (rows, cols, loadFailed));
        Assert.True(WidgetDataOperationHelper.IsTableSizeWithinLimit(file, 9, out _, out _, out _));
        Assert.True(WidgetDataOperationHelper.IsOpenXmlExcelFile(file));
    }

    public void Dispose() => Directory.Delete(_folder, true);
}
