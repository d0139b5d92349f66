/*
 * Code-behind for a WPF user control that does nothing beyond loading its XAML-defined layout.
 */
using System.Windows.Controls;

namespace Brireria.UI.Program.View.RightProperty;

/// <summary>
/// 数据库属性面板（DataBasePropertyControlViewModel）
/// </summary>
public partial class DataBasePropertyControl : UserControl
{
    public DataBasePropertyControl()
    {
        InitializeComponent();
    }
}
