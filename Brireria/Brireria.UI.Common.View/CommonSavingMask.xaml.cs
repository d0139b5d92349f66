/*
 * Lazily created single mask window. Instance builds it on the UI thread, and Closed clears the
 * static field so the next access builds a new one. ShowMask covers a visible main window with the
 * mask and shows it. HideMask only hides it, keeping the instance for reuse.
 */
using System.Windows;

namespace Brireria.UI.Common.View;

/// <summary>
/// 保存中遮罩：盖住主窗口，保存期间挡住操作。任何线程都可调用 ShowMask/HideMask。
/// </summary>
public partial class CommonSavingMask : Window
{
    private static CommonSavingMask? _instance;

    public static CommonSavingMask Instance => _instance ??= Application.Current.Dispatcher.Invoke(() => new CommonSavingMask());

    private CommonSavingMask()
    {
        InitializeComponent();
        Closed += (_, _) => _instance = null;
    }

    public void ShowMask()
    {
        Dispatcher.Invoke(() =>
        {
            var mainWindow = Application.Current.MainWindow;
            if (mainWindow != null && mainWindow != this && mainWindow.IsVisible)
            {
                Owner = mainWindow;
                Left = mainWindow.Left;
                Top = mainWindow.Top;
                Width = mainWindow.ActualWidth;
                Height = mainWindow.ActualHeight;
            }
            Show();
        });
    }

    public void HideMask() => Dispatcher.Invoke(Hide);
}
