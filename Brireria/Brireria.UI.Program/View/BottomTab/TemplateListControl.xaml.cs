/*
 * Code-behind that passes the viewport width to the template list view model on load and on
 * resize. It activates and unloads the view model together with the control, and asks it for the
 * next page when a downward scroll reaches the bottom.
 */
using System.Windows;
using System.Windows.Controls;
using Brireria.UI.Program.ViewModel.BottomTab;

namespace Brireria.UI.Program.View.BottomTab;

/// <summary>
/// 模版列表（TemplateListControlViewModel）：宽度变化时重算列数，滚到底时加载下一页
/// </summary>
public partial class TemplateListControl : UserControl
{
    public TemplateListControl()
    {
        InitializeComponent();
    }

    private TemplateListControlViewModel? ViewModel => DataContext as TemplateListControlViewModel;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        ViewModel?.UpdateViewportWidth(ActualWidth);
        ViewModel?.OnActivated();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => ViewModel?.OnUnloaded();

    private void OnSizeChanged(object sender, SizeChangedEventArgs e) => ViewModel?.UpdateViewportWidth(e.NewSize.Width);

    private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // The one-pixel margin still counts an offset just short of the extent as the bottom;
        // upward scrolls never trigger loading.
        if (ViewModel != null && e.VerticalChange > 0 && scroller.VerticalOffset + scroller.ViewportHeight >= scroller.ExtentHeight - 1)
        {
            _ = ViewModel.OnScrollNearBottomAsync(true);
        }
    }
}
