/*
 * Code-behind for the schedule list that forwards UI events to its view model. It takes each row's
 * ScheduleModel from the sender's DataContext. On load, OnLoaded runs before LoadedCommand, and
 * unload calls OnUnLoad. Hovering a row refreshes its size, and a menu item passes its Tag as an
 * integer menu code. For inline rename, Enter only clears focus, and the commit handler saves the
 * name once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brireria.UI.Schedule.Models;
using Brireria.UI.Schedule.ViewModel.LeftProgramList;

namespace Brireria.UI.Schedule.View;

/// <summary>
/// 排期列表：页签、搜索、新建/导入/批量导出/删除，每项的右键菜单、行内重命名与悬停显示大小
/// </summary>
public partial class LocalScheduleListUC : UserControl
{
    public LocalScheduleListUC()
    {
        InitializeComponent();
        DataContext = ViewModel;
    }

    public LocalScheduleListUCViewModel ViewModel { get; } = new LocalScheduleListUCViewModel();

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        ViewModel.OnLoaded();
        ViewModel.LoadedCommand.Execute(null);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => ViewModel.OnUnLoad();

    /// <summary>
    /// Assumes every handled sender is an element whose DataContext is a ScheduleModel; anything
    /// else throws on the cast.
    /// </summary>
    private static ScheduleModel ModelOf(object sender) => (ScheduleModel)((FrameworkElement)sender).DataContext;

    private void OnItemMouseEnter(object sender, MouseEventArgs e) => ViewModel.RefreshScheduleSizeCommand.Execute(ModelOf(sender).Uuid);

    private void OnMenuClick(object sender, RoutedEventArgs e)
    {
        var model = ModelOf(sender);
        // The menu item's Tag must be a string holding an integer, or int.Parse throws.
        model.RightButtonAction?.Invoke(model.Uuid, int.Parse((string)((MenuItem)sender).Tag), model.Name);
    }

    private void OnCheckClick(object sender, RoutedEventArgs e) => ViewModel.CheckIsMultiSelect();

    private void OnRenameBoxVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Focus is queued through the dispatcher because the box has only just become visible in
        // this pass.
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
        // The IsEdit guard makes a repeat commit do nothing. IsEdit is cleared before saving, so a
        // commit raised during the save is also skipped.
        if (!model.IsEdit)
        {
            return;
        }
        model.IsEdit = false;
        model.RenameSaveAction?.Invoke(model.Uuid, model.Name);
    }
}
