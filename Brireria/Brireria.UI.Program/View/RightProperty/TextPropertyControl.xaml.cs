/*
 * WPF user control code-behind: construction loads the XAML layout and nothing else happens here.
 */
using System.Windows.Controls;

namespace Brireria.UI.Program.View.RightProperty;

/// <summary>
/// 文本属性面板（TextPropertyBaseViewModel）
/// </summary>
public partial class TextPropertyControl : UserControl
{
    public TextPropertyControl()
    {
        InitializeComponent();
    }
}
