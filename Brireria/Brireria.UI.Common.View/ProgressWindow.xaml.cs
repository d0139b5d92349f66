/*
 * Progress window whose title, text, progress value, cancel-button visibility and cancel command
 * are dependency properties, so XAML bindings and code share one value store. The code only adds
 * the choice of owner.
 */
using System.Windows;
using System.Windows.Input;

namespace Brireria.UI.Common.View;

/// <summary>
/// 进度窗：标题、说明文字、进度（0–100）和可选的取消按钮，以主窗口为所有者
/// </summary>
public partial class ProgressWindow : Window
{
    public static readonly DependencyProperty WindowTitleProperty =
        DependencyProperty.Register(nameof(WindowTitle), typeof(string), typeof(ProgressWindow));

    public static readonly DependencyProperty StaticTextProperty =
        DependencyProperty.Register(nameof(StaticText), typeof(string), typeof(ProgressWindow));

    /// <summary>
    /// No metadata is registered, so progress starts at 0 and cancel visibility at false. No
    /// coercion is registered either, so callers keep the value within 0–100 themselves.
    /// </summary>
    public static readonly DependencyProperty ProgressValueProperty =
        DependencyProperty.Register(nameof(ProgressValue), typeof(int), typeof(ProgressWindow));

    public static readonly DependencyProperty IsCancelButtonVisibleProperty =
        DependencyProperty.Register(nameof(IsCancelButtonVisible), typeof(bool), typeof(ProgressWindow));

    public static readonly DependencyProperty CancelCommandProperty =
        DependencyProperty.Register(nameof(CancelCommand), typeof(ICommand), typeof(ProgressWindow));

    public ProgressWindow()
    {
        InitializeComponent();
        // Attaches only to a visible main window; a hidden or missing one leaves the window
        // unowned.
        if (Application.Current?.MainWindow is { IsVisible: true } mainWindow && mainWindow != this)
        {
            Owner = mainWindow;
        }
    }

    /// <summary>
    /// The wrappers only forward to GetValue and SetValue, so bindings, which bypass them, see the
    /// same values.
    /// </summary>
    public string? WindowTitle
    {
        get => (string?)GetValue(WindowTitleProperty);
        set => SetValue(WindowTitleProperty, value);
    }

    public string? StaticText
    {
        get => (string?)GetValue(StaticTextProperty);
        set => SetValue(StaticTextProperty, value);
    }

    public int ProgressValue
    {
        get => (int)GetValue(ProgressValueProperty);
        set => SetValue(ProgressValueProperty, value);
    }

    public bool IsCancelButtonVisible
    {
        get => (bool)GetValue(IsCancelButtonVisibleProperty);
        set => SetValue(IsCancelButtonVisibleProperty, value);
    }

    public ICommand? CancelCommand
    {
        get => (ICommand?)GetValue(CancelCommandProperty);
        set => SetValue(CancelCommandProperty, value);
    }
}
