/*
 * Router page for the device log; its DeviceOperationLogGroupViewModel is injected through the
 * attribute, and the code-behind only loads the XAML.
 */
using Brireria.Base.FrameRouter.Attributes;
using Brireria.Base.FrameRouter.Views;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;

namespace Brireria.UI.MonitorControl.View;

[InjectViewModel(typeof(DeviceOperationLogGroupViewModel))]
public partial class DeviceOperationLogPage : RouterPage
{
    public DeviceOperationLogPage()
    {
        InitializeComponent();
    }
}
