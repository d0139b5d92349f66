/*
 * Setting DialogResult to true on confirm closes a window shown with ShowDialog and makes that
 * call return true.
 */
using System.Windows;

namespace Brireria.UI.Program.AiBeautify;

/// <summary>重新美化小窗，DataContext 为 AiRebeautifyViewModel；确定时 DialogResult 为 true</summary>
public partial class AiRebeautifyWindow : Window
{
    public AiRebeautifyWindow()
    {
        InitializeComponent();
    }

    private void OnConfirmClick(object sender, RoutedEventArgs e) => DialogResult = true;
}
