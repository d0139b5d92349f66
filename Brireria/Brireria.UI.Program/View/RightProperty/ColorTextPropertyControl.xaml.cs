/*
 * Code-behind for a WPF property panel; its constructor only builds the content defined in XAML.
 */
using System.Windows.Controls;

namespace Brireria.UI.Program.View.RightProperty;

/// <summary>
/// 炫彩文字属性面板（ColorTextPropertyControlViewModel）
/// </summary>
public partial class ColorTextPropertyControl : UserControl
{
    public ColorTextPropertyControl()
    {
        InitializeComponent();
    }
}
