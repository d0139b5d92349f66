/*
 * Keeps at most one batch result popup on screen. Each ShowPopup call runs on the UI thread, where
 * it closes the current box, creates a new one owned by a visible main window, records it and
 * shows it.
 */
using System.Windows;

namespace Brireria.UI.Common.View;

/// <summary>
/// 批量操作结果提示的入口：同一时间只显示一个，新的替换旧的。任何线程都可调用。
/// </summary>
public class BatchOperationResultManager
{
    public static BatchOperationResultManager Instance { get; } = new();

    private BatchOperationResultBox? _current;

    /// <param name="status">结果状态</param>
    /// <param name="message">说明文字</param>
    /// <param name="showDetailAction">"查看详情"按钮调用的方法，为空时不显示按钮</param>
    /// <param name="autoCloseSeconds">自动关闭的秒数</param>
    public void ShowPopup(BatchOperationResultBox.OperationStatus status, string? message,
        Action? showDetailAction = null, int autoCloseSeconds = 3)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            _current?.Close();
            var box = new BatchOperationResultBox(status, message, showDetailAction, autoCloseSeconds);
            if (Application.Current.MainWindow is { IsVisible: true } mainWindow)
            {
                box.Owner = mainWindow;
            }
            // Clears the field only while it still refers to this box, so a stale box's Closed
            // event can never drop a newer box from tracking.
            box.Closed += (_, _) =>
            {
                if (_current == box)
                    _current = null;
            };
            _current = box;
            box.Show();
        });
    }
}
