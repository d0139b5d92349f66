/*
 * Window whose XAML supplies a WifiLoginViewModel. The view model's close request closes the
 * window through the dispatcher, and closing unregisters its Wi-Fi state subscription.
 */
using System.Windows;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;

namespace Brireria.UI.MonitorControl.View.UserControlView;

public partial class WifiLogin : Window
{
    public WifiLogin()
    {
        InitializeComponent();
        var viewModel = (WifiLoginViewModel)DataContext;
        viewModel.RequestClose += () => Dispatcher.InvokeAsync(Close);
        Closed += (_, _) => viewModel.UnregisterWifiConnectStateSubscription();
    }
}
