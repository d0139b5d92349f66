/*
 * Window whose code-behind only loads its XAML layout.
 */
using System.Windows;

namespace Brireria.UI.MonitorControl.View.UserControlView;

public partial class NetworkCheckView : Window
{
    public NetworkCheckView()
    {
        InitializeComponent();
    }
}
