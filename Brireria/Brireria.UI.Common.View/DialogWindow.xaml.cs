/*
 * Shared dialog window in which both buttons just close it. The Closed handler picks the callback
 * from a flag that only the confirm button sets, so a title-bar close counts as cancel and either
 * callback runs after the window is gone.
 */
using System.Windows;

namespace Brireria.UI.Common.View;

/// <summary>
/// 通用对话框：DataContext 为 DialogBoxViewModel。确定时关窗后调 ConfirmCallback，取消或关窗时调 CancelCallback。
/// </summary>
public partial class DialogWindow : Window
{
    private bool _isConfirmed;

    /// <param name="isOwnedByMainWindow">为 true 时以主窗口为所有者，居中于主窗口</param>
    public DialogWindow(bool isOwnedByMainWindow)
    {
        InitializeComponent();
        DataContext = new DialogBoxViewModel();
        // The owner is set only if the main window is already loaded; otherwise the dialog stays
        // unowned even when isOwnedByMainWindow is true.
        if (isOwnedByMainWindow && Application.Current?.MainWindow is { IsLoaded: true } mainWindow && mainWindow != this)
        {
            Owner = mainWindow;
        }
        Closed += (_, _) =>
        {
            var viewModel = (DialogBoxViewModel)DataContext;
            if (_isConfirmed)
                viewModel.ConfirmCallback?.Invoke();
            else
                viewModel.CancelCallback?.Invoke();
        };
    }

    private void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        _isConfirmed = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => Close();
}
