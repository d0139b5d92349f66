/*
 * Shows one panel per overlay Mode by setting Visibility in code. When the DataContext changes,
 * the PropertyChanged subscription moves from the old context to the new one and the mode is
 * applied again; after that, only Mode changes trigger a refresh.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Brireria.UI.Program.AiCommon;

/// <summary>
/// AI 覆盖层，DataContext 为 AiCommonOverlayViewModel：按档位显示步骤条、下载进度或失败面板
/// </summary>
public partial class AiCommonOverlayView : UserControl
{
    public AiCommonOverlayView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is INotifyPropertyChanged old)
            {
                old.PropertyChanged -= OnOverlayPropertyChanged;
            }
            if (e.NewValue is INotifyPropertyChanged current)
            {
                current.PropertyChanged += OnOverlayPropertyChanged;
            }
            ShowMode();
        };
    }

    private void OnOverlayPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AiCommonOverlayViewModel.Mode))
        {
            // Invoke runs ShowMode on the view's own thread, whichever thread raised the change.
            Dispatcher.Invoke(ShowMode);
        }
    }

    private void ShowMode()
    {
        // A null or foreign DataContext counts as Hidden, which collapses every panel.
        var mode = (DataContext as AiCommonOverlayViewModel)?.Mode ?? AiOverlayMode.Hidden;
        RunningPanel.Visibility = mode == AiOverlayMode.Running ? Visibility.Visible : Visibility.Collapsed;
        DownloadPanel.Visibility = mode == AiOverlayMode.Downloading ? Visibility.Visible : Visibility.Collapsed;
        FailedPanel.Visibility = mode is AiOverlayMode.FailedBeautify or AiOverlayMode.FailedDownload ? Visibility.Visible : Visibility.Collapsed;
        // Cancel is offered only while running or downloading; the failed modes rely on the failed
        // panel's buttons.
        CancelButton.Visibility = mode is AiOverlayMode.Running or AiOverlayMode.Downloading ? Visibility.Visible : Visibility.Collapsed;
    }
}
