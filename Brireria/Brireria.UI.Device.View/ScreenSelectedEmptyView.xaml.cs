/*
 * Control whose code-behind only loads its XAML and sets a new ScreenSelectedEmptyViewModel as its
 * data context.
 */
using System.Windows.Controls;
using Brireria.UI.Device.ViewModel;

namespace Brireria.UI.Device.View;

/// <summary>
/// 设备统计面板，数量来自设备树发布的 DeviceStateChanged_* 消息
/// </summary>
public partial class ScreenSelectedEmptyView : UserControl
{
    public ScreenSelectedEmptyView()
    {
        InitializeComponent();
        DataContext = new ScreenSelectedEmptyViewModel();
    }
}
