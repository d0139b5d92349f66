/*
 * Program module page that binds a ProgramPageViewModel and listens for device tree selection
 * messages, keeping the last selected device. It passes that device to ActivateDevice on load and
 * on every selection. On load it also hooks the view model's login action to the device tree's
 * batch login command when the window hosts a device tree.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using Base.MessageCenter;
using Brireria.Base.FrameRouter.Views;
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Device.ViewModel.List;
using Brireria.UI.Program.ViewModel;

namespace Brireria.UI.Program.View;

/// <summary>
/// 节目模块（MainWindow 的 Program 路由）：左边节目列表，右边节目编辑页。设备树选中的设备交给 ProgramPageViewModel.ActivateDevice。
/// </summary>
public partial class ProgramPage : RouterPage
{
    private readonly ProgramPageViewModel _viewModel = new ProgramPageViewModel(false);
    // 设备树最近选中的设备
    private TreeDeviceItemModel _device;

    public ProgramPage()
    {
        InitializeComponent();
        DataContext = _viewModel;
        MessageCenter.Instance.Subscribe(UiDeviceSelectedViewModel.SelectDeviceTreeItemKey, OnSelectDeviceTreeItem);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // 发布时设备未登录：用设备树的登录（登录树上选中的设备）
        if ((Window.GetWindow(this)?.FindName("DeviceTreeHost") as ContentControl)?.Content is FrameworkElement { DataContext: AbsDeviceListViewModel tree })
            _viewModel.SetAction(() => tree.BatchLoginCommand.Execute(null));
        // Passes false as the second argument here, while the selection handler uses the default.
        _viewModel.ActivateDevice(_device, false);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => _viewModel.OnUnLoad();

    /// <summary>
    /// 单选或多选时取第一台设备；选中分组或空白时为 null
    /// </summary>
    private void OnSelectDeviceTreeItem(object? sender, MessageEventArgs e)
    {
        _device = (e.Data as IList)?.OfType<TreeDeviceItemModel>().FirstOrDefault();
        // Invoke blocks the message handler until activation has run on the UI thread.
        Dispatcher.Invoke(() => _viewModel.ActivateDevice(_device));
    }
}
