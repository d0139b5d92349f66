/*
 * Window whose XAML supplies a WiFiConnectVM. The view model's close request closes the window
 * through the dispatcher, and closing unregisters its Wi-Fi state subscription.
 */
using System.Windows;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;

namespace Brireria.UI.MonitorControl.View.UserControlView;

public partial class WiFiConnect : Window
{
    public WiFiConnect()
    {
        InitializeComponent();
        var viewModel = (WiFiConnectVM)DataContext;
        viewModel.RequestClose += () => Dispatcher.InvokeAsync(Close);
        Closed += (_, _) => viewModel.UnregisterWifiConnectStateSubscription();
    }
}
