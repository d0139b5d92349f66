/*
 * Builds a dialog owned by the main window, fills its view model and shows it modally. It returns
 * ShowDialog's result, or null if the DataContext is not the expected view model.
 */
using System.Windows;
using Brireria.UI.Common.Enum;

namespace Brireria.UI.Common.View;

/// <summary>
/// 弹出主窗口所属的提示框（DialogWindow）
/// </summary>
public static class WindowManagement
{
    public static bool? ShowDialogWindow(DialogType dialogType, Visibility cancelVisibility, string content, string contentTip, Action? confirmCallback = null, Action? cancelCallback = null)
    {
        var dialogWindow = new DialogWindow(true);
        if (dialogWindow.DataContext is not DialogBoxViewModel viewModel)
        {
            return null;
        }

        viewModel.SetDialogType(dialogType);
        viewModel.Content = content;
        viewModel.ContentTip = contentTip;
        viewModel.TipsVisibility = string.IsNullOrEmpty(contentTip) ? Visibility.Collapsed : Visibility.Visible;
        // Overrides the cancel visibility that SetDialogType just chose, so the caller's value
        // wins.
        viewModel.CancelVisibility = cancelVisibility;
        viewModel.ConfirmCallback = confirmCallback;
        viewModel.CancelCallback = cancelCallback;
        return dialogWindow.ShowDialog();
    }
}
