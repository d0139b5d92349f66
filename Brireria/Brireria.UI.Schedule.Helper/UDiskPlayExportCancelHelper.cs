/*
 * Swaps the progress window's cancel command for one that first asks for confirmation in a modal
 * dialog. On confirm, it clears the command, shows the canceling text and cancels the token. It
 * then waits for the export's completion source before it closes the window and calls onCanceled.
 * If the dialog's DataContext is not a DialogBoxViewModel, the click does nothing.
 */
using Brireria.Base.Utils.Helper;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.Helper;
using Brireria.UI.Common.View;

namespace Brireria.UI.Schedule.Helper;

/// <summary>
/// U 盘播放导出的取消：确认后取消导出，窗口显示“正在取消”，等导出收口后再关
/// </summary>
public static class UDiskPlayExportCancelHelper
{
    public static void BindCancelWithConfirmLoading(ProgressWindow progressWindow, CancellationTokenSource cts,
        TaskCompletionSource<bool?> exportCompleted, string confirmText, Action? onCanceled)
    {
        progressWindow.CancelCommand = new RelayCommand(_ =>
        {
            var dialogWindow = new DialogWindow(true);
            if (dialogWindow.DataContext is not DialogBoxViewModel dialogBoxViewModel)
            {
                return;
            }
            dialogBoxViewModel.SetDialogType(DialogType.Confirm);
            dialogBoxViewModel.Content = confirmText;
            dialogBoxViewModel.ConfirmCallback = async () =>
            {
                // With the command null, a further cancel click has nothing to run while the
                // export winds down.
                progressWindow.CancelCommand = null;
                progressWindow.StaticText = ResourceDictionaryManager.GetResource("UDiskPlay_Canceling");
                cts.Cancel();
                // The window stays open until the export sets exportCompleted; if that never
                // happens, it is never closed here.
                await exportCompleted.Task;
                CloseProgressIfOpen(progressWindow);
                onCanceled?.Invoke();
            };
            dialogWindow.ShowDialog();
        });
    }

    public static void CloseProgressIfOpen(ProgressWindow progressWindow)
    {
        // Closing only a visible window lets this run after the window was already closed
        // elsewhere.
        if (progressWindow.IsVisible)
        {
            progressWindow.Close();
        }
    }
}
