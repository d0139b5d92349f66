/*
 * Code-behind whose only logic is the constructor call that builds this panel's XAML content.
 */
using System.Windows.Controls;

namespace Brireria.UI.Program.View.RightProperty;

/// <summary>
/// 文档属性面板（Word、Excel、PDF：OfficePropertyControlViewModel）
/// </summary>
public partial class OfficePropertyControl : UserControl
{
    public OfficePropertyControl()
    {
        InitializeComponent();
    }
}
