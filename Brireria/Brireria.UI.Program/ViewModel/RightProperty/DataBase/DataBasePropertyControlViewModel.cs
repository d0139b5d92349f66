/*
 * Property panel for the database widget. It shows the table's row and column count and opens a
 * table editor on a copy of the widget's xlsx file. When the editor saves, the callback rebuilds
 * the widget from the saved copy, deletes that copy, refreshes the size text and saves the widget.
 */
using System.IO;
using System.Windows.Input;
using Brireria.Base.Log;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel.DataBase;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.View;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.Program.ViewModel.RightProperty.DataBase;

/// <summary>
/// 数据库组件的属性面板：在表格编辑窗口里改它的 xlsx（OriginalDataSource），保存后重新读入组件
/// </summary>
public class DataBasePropertyControlViewModel : WidgetPropertyBaseViewModel
{
    public DataBasePropertyControlViewModel()
    {
        // The edit command is always enabled; the checks happen in OnWidgetDoubleClick.
        EditCommand = new DelegateCommand<object>(_ => OnWidgetDoubleClick(), _ => true);
    }

    public ICommand EditCommand { get; }

    /// <summary>
    /// 行数、列数
    /// </summary>
    public string TableSize => SelectWidget?.GetMetadata<DataBaseInfos>()?.Content is { } content
        ? $"{content.Rows?.Count ?? 0} x {content.Columns?.Count ?? 0}"
        : string.Empty;

    /// <summary>
    /// 双击画布上的组件或点编辑：打开表格编辑窗口
    /// </summary>
    public override void OnWidgetDoubleClick()
    {
        var widget = SelectWidget;
        var source = widget?.OriginalDataSource;
        // Nothing opens without a widget, a container or an existing source file. File.Exists
        // returns false for a null path, so a missing OriginalDataSource ends here too.
        if (widget == null || SelectWidgetContainer == null || !File.Exists(source))
        {
            NLogHelper.LogWarn(LogModuleType.Program, $"数据库组件没有表格文件 widget={widget?.Uuid} file={source}");
            return;
        }
        // 在副本上编辑，保存后由副本重新生成组件的表格文件与数据
        var editPath = Path.ChangeExtension(source, ".edit.xlsx");
        File.Copy(source, editPath, true);
        var window = TableEditWindow.GetInstance(Convert.ToInt32(SelectWidgetContainer.Layout.width), Convert.ToInt32(SelectWidgetContainer.Layout.height), editPath, savedPath =>
        {
            // The widget captured when the window opened is the one rebuilt, even if the panel's
            // selection has changed since then.
            WidgetDataOperationHelper.InitDataBaseWidgetDataByFilePath(widget, savedPath);
            File.Delete(savedPath);
            RaisePropertyChanged(nameof(TableSize));
            SaveWidgetData();
        });
        window.IsJt = IsJt;
        window.Show();
    }

    protected override void OnSetWidgetData(WidgetData? widgetData)
    {
        RaisePropertyChanged(nameof(TableSize));
    }
}
