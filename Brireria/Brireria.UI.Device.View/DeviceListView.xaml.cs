/*
 * Code-behind of the device tree. It creates its own DeviceListViewModel and turns mouse events on
 * tree items into view-model calls. It maps the filter combo's index to a filter type. It also
 * drives in-place group renaming through a text box, where Enter or focus loss commits and Escape
 * cancels. Clicked items are found by walking up from the hit element to the enclosing
 * TreeViewItem and taking its data context.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Brireria.Bll.Model.Device;
using Brireria.UI.Device.ViewModel.List;

namespace Brireria.UI.Device.View;

/// <summary>
/// 设备树（主窗口左栏）：点击经 HandleClickWithModifiers 处理 Ctrl/Shift 多选，右键弹出设备或批量菜单
/// </summary>
public partial class DeviceListView : UserControl
{
    /// <summary>
    /// The order must match the filter combo's items, because OnFilterChanged indexes this array
    /// with SelectedIndex; for example, index 2 selects Offline.
    /// </summary>
    private static readonly AbsDeviceListViewModel.DeviceFilterType[] FilterTypes =
    {
        AbsDeviceListViewModel.DeviceFilterType.All,
        AbsDeviceListViewModel.DeviceFilterType.Other,
        AbsDeviceListViewModel.DeviceFilterType.Offline,
    };

    public DeviceListView()
    {
        InitializeComponent();
        DataContext = new DeviceListViewModel();
        Loaded += (_, _) => ViewModel.OnLoaded();
        // 程序退出时（此时不再发 Unloaded）取消搜索，等尚未落盘的设备写完
        Dispatcher.ShutdownStarted += (_, _) => ViewModel.UnloadForWorkModelSwitch().Wait();
    }

    private DeviceListViewModel ViewModel => (DeviceListViewModel)DataContext;

    private static TreeItemModel ItemAt(object originalSource) =>
        originalSource is DependencyObject source ? FindParent<TreeViewItem>(source)?.DataContext as TreeItemModel : null;

    private void OnTreeLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks inside a rename text box are left to the box, so caret placement works and the
        // click does not change the tree selection.
        if (e.OriginalSource is DependencyObject source && FindParent<TextBox>(source) != null)
        {
            return;
        }

        var modifiers = Keyboard.Modifiers;
        ViewModel.HandleClickWithModifiers(ItemAt(e.OriginalSource), modifiers.HasFlag(ModifierKeys.Control), modifiers.HasFlag(ModifierKeys.Shift));
    }

    private void OnTreeRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only device rows get a menu here; right-clicks elsewhere leave e.Handled false, so the
        // event keeps routing.
        if (ItemAt(e.OriginalSource) is TreeDeviceItemModel device)
        {
            ViewModel.RightClickCommand.Execute(device);
            // The menu opens only if the command left one in DeviceContextItems, and it is
            // anchored to the tree.
            if (ViewModel.DeviceContextItems != null)
            {
                ViewModel.DeviceContextItems.PlacementTarget = DeviceTree;
                ViewModel.DeviceContextItems.IsOpen = true;
            }

            e.Handled = true;
        }
    }

    private void OnFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is DeviceListViewModel viewModel && FilterBox.SelectedIndex >= 0)
        {
            viewModel.CurrentFilterType = FilterTypes[FilterBox.SelectedIndex];
        }
    }

    private void OnEditBoxVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is TextBox box && box.IsVisible)
        {
            box.Text = ((TreeItemModel)box.DataContext).Name;
            // Focus and select-all are queued on the dispatcher so they run after the visibility
            // change has been processed.
            box.Dispatcher.BeginInvoke(() =>
            {
                box.Focus();
                box.SelectAll();
            });
        }
    }

    private void OnEditBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Commit((TextBox)sender);
        }
        else if (e.Key == Key.Escape)
        {
            ViewModel.SetEditingMode((TreeGroupItemModel)((TextBox)sender).DataContext, false);
            e.Handled = true;
        }
    }

    private void OnEditBoxLostFocus(object sender, RoutedEventArgs e) => Commit((TextBox)sender);

    private void Commit(TextBox box)
    {
        // Enter and the focus loss that may follow both reach this method; the IsEditing check is
        // what keeps a commit from running again once editing has been switched off.
        if (box.DataContext is TreeGroupItemModel { IsEditing: true } group)
        {
            ViewModel.CommitGroupName(group, box.Text);
        }
    }

    private static T FindParent<T>(DependencyObject element) where T : DependencyObject
    {
        // Walks visual parents, and logical parents for elements that are not Visuals. It stops at
        // the first T, or returns null at the root.
        for (; element != null && element is not T; element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element))
        {
        }

        return element as T;
    }
}
