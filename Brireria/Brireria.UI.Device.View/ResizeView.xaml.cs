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
        var viewModel = new ResizeViewModel(deviceModel, Close);
        DataContext = viewModel;
        Loaded += (_, _) => viewModel.Loaded.Execute(null);
    }
}
