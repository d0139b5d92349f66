/*
 * Dialog that gives its SearchDeviceByIpViewModel the window's Close as its close action, and
 * calls DeviceListService.StopSearchDevices after the window closes.
 */
using System.Windows;
using Brireria.UI.Device.ViewModel;

namespace Brireria.UI.Device.View;

/// <summary>
/// 按 IP 搜索设备对话框（SearchDeviceByIpViewModel）；关窗时停止搜索
/// </summary>
public partial class SearchDeviceByIpView : Window
{
    public SearchDeviceByIpView()
    {
        InitializeComponent();
        var viewModel = new SearchDeviceByIpViewModel { CloseAction = Close };
        DataContext = viewModel;
        Closed += (_, _) => Brireria.Bll.Device.DeviceListService.StopSearchDevices();
    }
}
