/*
 * Lets the user edit a spreadsheet file cell by cell. The constructor loads the file into a
 * ReoGrid control created in code, copies the current worksheet's used range into a DataTable as
 * display text, and shows that table in the grid. Saving writes every DataTable cell back into the
 * same worksheet as a string, saves the file, hands the path to the callback and closes. Because
 * the constructor is private and GetInstance closes the previous window first, at most one window
 * exists at a time.
 */
using System.Data;
using System.Windows;
using Brireria.Base.Log;
using unvell.ReoGrid;

namespace Brireria.UI.Program.View;

/// <summary>
/// 表格编辑窗口：按单元格编辑表格文件的内容，保存后把文件路径交给回调
/// </summary>
public partial class TableEditWindow : Window
{
    /// <summary>
    /// 可编辑的表格文件扩展名
    /// </summary>
    public static readonly List<string> Excel = new List<string> { ".xlsx" };

    private static TableEditWindow? _instance;
    private readonly string _filePath;
    private readonly Action<string> _savedCallback;
    private readonly ReoGridControl _tableControl = new ReoGridControl();
    private readonly DataTable _table = new DataTable();

    private TableEditWindow(int width, int height, string filePath, Action<string> savedCallback)
    {
        InitializeComponent();
        _filePath = filePath;
        _savedCallback = savedCallback;
        // Width and height only label the title, e.g. " (1920x1080)"; they don't size the grid.
        Title += $" ({width}x{height})";
        _tableControl.Load(filePath, unvell.ReoGrid.IO.FileFormat._Auto, System.Text.Encoding.UTF8);
        var sheet = _tableControl.CurrentWorksheet;
        for (int c = 0; c <= sheet.MaxContentCol; c++)
        {
            // Column names are A–Z for the first 26 columns, then the letter plus c / 26: c = 27
            // gives "B1" and c = 52 gives "A2", so names stay unique as DataTable requires.
            _table.Columns.Add(((char)('A' + c % 26)).ToString() + (c >= 26 ? (c / 26).ToString() : ""));
        }

        for (int r = 0; r <= sheet.MaxContentRow; r++)
        {
            // MaxContentRow and MaxContentCol are inclusive; empty cells become "" so each row has
            // exactly one value per column.
            _table.Rows.Add(Enumerable.Range(0, _table.Columns.Count).Select(c => (object?)sheet.GetCell(r, c)?.DisplayText ?? "").ToArray());
        }

        tableGrid.ItemsSource = _table.DefaultView;
    }

    /// <summary>
    /// JT 节目的表格
    /// </summary>
    public bool IsJt { get; set; }

    /// <summary>
    /// 同一时间只开一个编辑窗口，新开时关闭旧的
    /// </summary>
    public static TableEditWindow GetInstance(int width, int height, string filePath, Action<string> savedCallback)
    {
        _instance?.Close();
        _instance = new TableEditWindow(width, height, filePath, savedCallback);
        return _instance;
    }

    /// <summary>
    /// 磅转像素（96 DPI）
    /// </summary>
    public static double PtToPx(double pt) => pt * 96 / 72;

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var sheet = _tableControl.CurrentWorksheet;
            for (int r = 0; r < _table.Rows.Count; r++)
            {
                for (int c = 0; c < _table.Columns.Count; c++)
                {
                    // Null values are written as "" so cleared cells overwrite their old content.
                    sheet.SetCellData(r, c, _table.Rows[r][c]?.ToString() ?? "");
                }
            }

            _tableControl.Save(_filePath);
            _savedCallback?.Invoke(_filePath);
            Close();
        }
        catch (Exception ex)
        {
            // On failure the error is logged and the window stays open without calling back.
            NLogHelper.LogError("表格保存失败", ex);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        // GetInstance closes the old window before storing the new one, so only the current
        // instance clears the field.
        if (_instance == this)
        {
            _instance = null;
        }

        base.OnClosed(e);
    }
}
