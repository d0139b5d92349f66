/*
 * Code-behind for the program list. A context menu item passes the program's Uuid, the item's
 * numeric Tag and the program's name to RightButtonAction. The inline rename box takes focus when
 * shown, drops focus on Enter and commits through RenameSaveAction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brireria.UI.Program.ViewModel.LeftProgramList;

namespace Brireria.UI.Program.View.LeftProgramList;

/// <summary>
/// 节目列表：新建/导入/删除，每项的右键菜单（复制、删除、重命名、导出）与行内重命名
/// </summary>
public partial class ProgramListUC : UserControl
{
    public ProgramListUC()
    {
        InitializeComponent();
    }

    private static ProgramItemModel ModelOf(object sender) => (ProgramItemModel)((FrameworkElement)sender).DataContext;

    private void OnMenuClick(object sender, RoutedEventArgs e)
    {
        var model = ModelOf(sender);
        // Each menu item's Tag must be a string holding an integer; any other value throws here.
        model.RightButtonAction?.Invoke(model.Uuid, int.Parse((string)((MenuItem)sender).Tag), model.Name);
    }

    private void OnRenameBoxVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true)
        {
            ((TextBox)sender).Dispatcher.BeginInvoke(() => Keyboard.Focus((TextBox)sender));
        }
    }

    private void OnRenameKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Keyboard.ClearFocus();
        }
    }

    private void OnRenameCommit(object sender, RoutedEventArgs e)
    {
        var model = ModelOf(sender);
        // IsEdit is cleared before saving, so a second commit event for the same edit does
        // nothing.
        if (!model.IsEdit)
        {
            return;
        }
        model.IsEdit = false;
        model.RenameSaveAction?.Invoke(model.Uuid, model.Name);
    }
}
