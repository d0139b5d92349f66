/*
 * Reusable toast window. Instance lazily creates it on the UI thread, and the timer hides the
 * window rather than closing it, so later calls reuse the same instance. Only a real close clears
 * the static field. At most one callback is pending at a time. InvokeClosedCallback takes the
 * callback out before calling it, so each callback runs at most once, whether the toast is
 * replaced, hidden or closed.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Common.Enum;

namespace Brireria.UI.Common.View;

/// <summary>
/// 结果提示（toast）：在主窗口中央显示一条结果，数秒后自动隐藏。任何线程都可调用 ShowResult。
/// </summary>
public partial class ResultBox : Window
{
    private static ResultBox? _instance;
    private readonly DispatcherTimer _timer = new();
    private Action? _closedCallback;

    public static ResultBox Instance => _instance ??= Application.Current.Dispatcher.Invoke(() => new ResultBox());

    private ResultBox()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => HideResult();
        // 隐藏后复用；随主窗口关闭后，下次调用再新建
        Closed += (_, _) =>
        {
            _timer.Stop();
            _instance = null;
            InvokeClosedCallback();
        };
    }

    /// <param name="message">提示文字</param>
    /// <param name="resultType">结果类型</param>
    /// <param name="seconds">显示秒数</param>
    /// <param name="owner">居中所在的窗口，为空时为主窗口</param>
    /// <param name="closedCallback">提示隐藏后调用</param>
    public void ShowResult(string? message, ResultType resultType = ResultType.Success, int seconds = 2,
        Window? owner = null, Action? closedCallback = null)
    {
        Dispatcher.Invoke(() =>
        {
            // Stopping the timer and firing the old callback first means a replaced toast still
            // reports its end before the new one starts.
            _timer.Stop();
            InvokeClosedCallback();
            _closedCallback = closedCallback;
            // 几种写法共用一个值，按值取文字，不用 ToString
            (TypeText.Text, TypeText.Foreground) = resultType switch
            {
                ResultType.Success => ("Common_Result_Success".GetResource(), Brushes.LightGreen),
                ResultType.Error => ("Common_Result_Error".GetResource(), Brushes.OrangeRed),
                ResultType.Warning => ("Common_Result_Warning".GetResource(), Brushes.Orange),
                ResultType.Waiting => ("Common_Result_Waiting".GetResource(), Brushes.LightBlue),
                _ => ("Common_Result_Tip".GetResource(), Brushes.LightBlue),
            };
            MessageText.Text = message ?? string.Empty;
            var target = owner ?? Application.Current.MainWindow;
            if (target != null && target != this && target.IsVisible)
            {
                Owner = target;
            }
            Show();
            // UpdateLayout right after Show fills ActualWidth and ActualHeight for the centring
            // below. For example, an 800-wide owner at Left 100 with a 200-wide box gives Left =
            // 100 + 300 = 400.
            UpdateLayout();
            if (Owner != null)
            {
                Left = Owner.Left + (Owner.ActualWidth - ActualWidth) / 2;
                Top = Owner.Top + (Owner.ActualHeight - ActualHeight) / 2;
            }
            // At least one second, so seconds of 0 gives a one-second toast.
            _timer.Interval = TimeSpan.FromSeconds(Math.Max(1, seconds));
            _timer.Start();
        });
    }

    private void HideResult()
    {
        _timer.Stop();
        Hide();
        InvokeClosedCallback();
    }

    private void InvokeClosedCallback()
    {
        var callback = _closedCallback;
        _closedCallback = null;
        callback?.Invoke();
    }
}
