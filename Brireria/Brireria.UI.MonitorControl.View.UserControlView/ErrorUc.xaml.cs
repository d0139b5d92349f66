/*
 * User control whose code-behind only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Brireria.UI.MonitorControl.View.UserControlView;

public partial class ErrorUc : UserControl
{
    public ErrorUc()
    {
        InitializeComponent();
    }
}
