/*
 * Holds no logic besides building the panel's XAML content when the control is constructed.
 */
using System.Windows.Controls;

namespace Brireria.UI.Program.View.RightProperty;

/// <summary>
/// 文字样式面板（TextAttributesBaseViewModel）
/// </summary>
public partial class TextAttributesControl : UserControl
{
    public TextAttributesControl()
    {
        InitializeComponent();
    }
}
