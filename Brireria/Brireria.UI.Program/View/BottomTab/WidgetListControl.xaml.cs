/*
 * Code-behind for the widget tab list; it only loads its XAML.
 */
namespace Brireria.UI.Program.View.BottomTab;

/// <summary>
/// 组件页签的列表
/// </summary>
public partial class WidgetListControl : TabWidgetListControl
{
    public WidgetListControl()
    {
        InitializeComponent();
    }
}
