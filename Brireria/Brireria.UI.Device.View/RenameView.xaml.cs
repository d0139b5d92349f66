/*
 * Dialog wrapping a RenameViewModel for one device. It runs the view model's Loaded command when
 * shown and calls OnUnLoad once closed. The confirm click passes the window itself to OnConfirm.
 */
using System.Windows;
using brireria.Core.Device.Model.Device;
using Brireria.UI.Device.ViewModel;

namespace Brireria.UI.Device.View;

/// <summary>
/// 设备重命名对话框（RenameViewModel）
/// </summary>
public partial class RenameView : Window
{
    public RenameView(DeviceModel deviceModel)
    {
        InitializeComponent();
        var viewModel = new RenameViewModel(deviceModel);
        DataContext = viewModel;
        Loaded += (_, _) => viewModel.Loaded.Execute(null);
        // 关闭后不再跟随设备树的选中
        Closed += (_, _) => viewModel.OnUnLoad();
    }

    /// <summary>
    /// 确定按钮跟随 IsConfirm；命令本身不再询问 CanExecute
    /// </summary>
    private void OnConfirmClick(object sender, RoutedEventArgs e) => ((RenameViewModel)DataContext).OnConfirm(this);
}
