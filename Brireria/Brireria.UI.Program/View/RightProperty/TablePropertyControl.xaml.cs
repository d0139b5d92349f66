/*
 * Code-behind for a property panel that only builds its XAML-defined content on construction.
 */
using System.Windows.Controls;

namespace Brireria.UI.Program.View.RightProperty;

/// <summary>
/// 表格属性面板（TablePropertyControlViewModel）
/// </summary>
public partial class TablePropertyControl : UserControl
{
    public TablePropertyControl()
    {
        InitializeComponent();
    }
}
