/*
 * Result popup for batch operations. The constructor maps the status to coloured text and shows
 * the detail button only when a detail action is given. On Loaded, the box centres itself over its
 * owner and starts a close timer. Closed stops the timer, and the detail click closes the box
 * before running the action.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Brireria.Base.Utils.Helper;

namespace Brireria.UI.Common.View;

/// <summary>
/// 批量操作结果提示：状态、说明，有失败明细时带"查看详情"按钮，到时自动关闭
/// </summary>
public partial class BatchOperationResultBox : Window
{
    /// <summary>
    /// 操作结果状态。同一状态的几种写法取同一个值。
    /// </summary>
    public enum OperationStatus
    {
        Success,
        success = Success,

        Failed,
        Failure = Failed,
        Error = Failed,
        error = Failed,

        /// <summary>
        /// 部分失败
        /// </summary>
        Partial,

        Warning,
    }

    private readonly DispatcherTimer _timer = new();
    private readonly Action? _showDetailAction;

    public BatchOperationResultBox(OperationStatus status, string? message, Action? showDetailAction, int autoCloseSeconds)
    {
        InitializeComponent();
        _showDetailAction = showDetailAction;
        // 几种写法共用一个值，按值取文字，不用 ToString
        (StatusText.Text, StatusText.Foreground) = status switch
        {
            OperationStatus.Success => ("Common_BatchResult_Success".GetResource(), Brushes.LightGreen),
            OperationStatus.Failed => ("Common_BatchResult_Failed".GetResource(), Brushes.OrangeRed),
            OperationStatus.Partial => ("Common_BatchResult_Partial".GetResource(), Brushes.Orange),
            _ => ("Common_BatchResult_Warning".GetResource(), Brushes.Orange),
        };
        MessageText.Text = message ?? string.Empty;
        DetailButton.Visibility = showDetailAction == null ? Visibility.Collapsed : Visibility.Visible;
        // Clamps the delay to at least one second, so an argument of 0 or -5 both give a
        // one-second popup.
        _timer.Interval = TimeSpan.FromSeconds(Math.Max(1, autoCloseSeconds));
        _timer.Tick += (_, _) => Close();
        // Centring waits for Loaded because ActualWidth and ActualHeight are only known after
        // layout. The countdown starts from then, not from construction.
        Loaded += (_, _) =>
        {
            if (Owner != null)
            {
                Left = Owner.Left + (Owner.ActualWidth - ActualWidth) / 2;
                Top = Owner.Top + (Owner.ActualHeight - ActualHeight) / 2;
            }
            _timer.Start();
        };
        Closed += (_, _) => _timer.Stop();
    }

    private void OnDetailClick(object sender, RoutedEventArgs e)
    {
        // The box closes first, so whatever the detail action opens appears after this box is
        // gone.
        Close();
        _showDetailAction?.Invoke();
    }
}
