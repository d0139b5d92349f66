/*
 * Both entry points go through Open, which disables a visible owner and re-enables it on Closed.
 * ShowWithProgress copies the arguments into fields, and RunWork then awaits the work. Each
 * progress report is marshalled to the UI thread, where UpdateProgress and the caller's callback
 * run. A failure logs a warning and can show Retry, which reruns the same work.
 */
using System.Windows;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;

namespace Brireria.UI.Common.View;

/// <summary>
/// 带进度的提示窗：显示期间挡住所有者窗口的操作，用户取消时调取消回调。
/// ShowModal 打开后立即返回，调用方用 UpdateProgress 报进度、用 Close 关窗；
/// ShowWithProgress 自己跑任务并报进度，成功后关窗，失败时可重试。
/// </summary>
public partial class TipsMessageWindow : Window
{
    private Action? _cancelAction;
    private Func<double, string>? _subTextFormatter;
    private Action<double>? _progressCallback;
    private Func<Action<double>, Task>? _work;
    private bool _isCancelled;
    private bool _isClosed;

    private TipsMessageWindow()
    {
        InitializeComponent();
        Closed += (_, _) => _isClosed = true;
    }

    /// <summary>
    /// 以 owner 为所有者打开提示窗并立即返回；owner 在窗口关闭前不可操作
    /// </summary>
    public static TipsMessageWindow ShowModal(Window? owner, Action? cancelAction)
    {
        var window = new TipsMessageWindow { _cancelAction = cancelAction };
        window.Open(owner);
        return window;
    }

    /// <summary>
    /// 在主窗口上打开提示窗并运行 work（参数为报进度的方法，进度 0–100）；完成后关窗，出错时显示重试
    /// </summary>
    public static TipsMessageWindow ShowWithProgress(Func<Action<double>, Task> work, TipsMessageArgs args)
    {
        var window = new TipsMessageWindow
        {
            _cancelAction = args.CancelAction,
            _subTextFormatter = args.SubTextFormatter,
            _progressCallback = args.Callback,
            _work = work,
            MaxWidth = args.MaxWidth,
        };
        window.MessageText.Text = args.Message;
        window.Progress.IsIndeterminate = args.ShowLottieAnimation;
        if (!string.IsNullOrEmpty(args.CancelText))
            window.CancelButton.Content = args.CancelText;
        // An empty or missing confirm text falls back to the localised retry label, while an empty
        // cancel text leaves the button's content unchanged.
        window.RetryButton.Content = string.IsNullOrEmpty(args.ConfirmText) ? "Common_Retry".GetResource() : args.ConfirmText;
        window.Open(Application.Current.MainWindow);
        window.RunWork();
        return window;
    }

    /// <summary>
    /// 更新进度（0–100）和提示文字
    /// </summary>
    public void UpdateProgress(double percent, string? text)
    {
        // Any report switches the bar from indeterminate to determinate.
        Progress.IsIndeterminate = false;
        Progress.Value = Math.Clamp(percent, 0, 100);
        if (text != null)
            MessageText.Text = text;
        // Without a formatter, the sub-text shows the unclamped percent rounded to a whole number,
        // for example 42.6 as "43%". The bar uses the clamped value, so 120 fills it but reads
        // "120%".
        SubText.Text = _subTextFormatter?.Invoke(percent) ?? $"{percent:0}%";
    }

    private void Open(Window? owner)
    {
        if (owner != null && owner != this && owner.IsVisible)
        {
            Owner = owner;
            // Disabling the owner blocks its input while Show keeps the call non-blocking; the
            // Closed handler gives input back.
            owner.IsEnabled = false;
            Closed += (_, _) => owner.IsEnabled = true;
        }
        Show();
    }

    private async void RunWork()
    {
        RetryButton.Visibility = Visibility.Collapsed;
        try
        {
            await _work!(percent => Dispatcher.Invoke(() =>
            {
                UpdateProgress(percent, null);
                _progressCallback?.Invoke(percent);
            }));
            // Cancel may already have closed the window while the work ran, and the flag avoids a
            // second Close.
            if (!_isClosed)
                Close();
        }
        catch (Exception ex)
        {
            NLogHelper.LogWarn(LogModuleType.Common, "提示窗任务失败: " + ex.Message);
            // A failure after a cancel or close is only logged.
            if (!_isCancelled && !_isClosed)
                RetryButton.Visibility = Visibility.Visible;
        }
    }

    private void OnRetryClick(object sender, RoutedEventArgs e) => RunWork();

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        _isCancelled = true;
        _cancelAction?.Invoke();
        if (!_isClosed)
            Close();
    }
}
