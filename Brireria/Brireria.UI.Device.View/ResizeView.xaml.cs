/*
 * Dialog hosting a ResizeViewModel for one device; the view model gets a close callback, and its
 * Loaded command runs when the window loads.
 */
using System.Windows;
using brireria.Core.Device.Model.Device;
using Brireria.UI.Device.ViewModel;

namespace Brireria.UI.Device.View;

/// <summary>
/// 屏幕分辨率对话框（ResizeViewModel），打开后从设备回读
/// </summary>
public partial class ResizeView : Window
{
    public ResizeView(DeviceModel deviceModel)
    {
        InitializeComponent();
        // 设置成功的回调来自后台线程，关窗回到窗口的线程
        var viewModel = new ResizeViewModel(deviceModel, () => Dispatcher.Invoke(Close));
        DataContext = viewModel;
        Loaded += (_, _) => viewModel.Loaded.Execute(null);
    }
}
