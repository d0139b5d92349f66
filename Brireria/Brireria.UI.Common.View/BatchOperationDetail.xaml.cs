/*
 * Failure-detail window: the constructor binds the given collection and, when the main window is
 * visible, makes it the owner.
 */
using System.Collections.ObjectModel;
using System.Windows;

namespace Brireria.UI.Common.View;

/// <summary>
/// 批量操作失败明细：每台设备的名称和失败原因
/// </summary>
public partial class BatchOperationDetail : Window
{
    public BatchOperationDetail(string title, ObservableCollection<DeviceOperation> details)
    {
        InitializeComponent();
        Title = title;
        // The collection is bound as is, so items added to it later appear in the list.
        DetailList.ItemsSource = details;
        if (Application.Current?.MainWindow is { IsVisible: true } mainWindow && mainWindow != this)
        {
            Owner = mainWindow;
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
