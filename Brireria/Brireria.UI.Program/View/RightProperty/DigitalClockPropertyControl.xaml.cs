/*
 * WPF panel code-behind: the constructor builds the XAML-declared controls and adds no behaviour
 * of its own.
 */
using System.Windows.Controls;

namespace Brireria.UI.Program.View.RightProperty;

/// <summary>
/// 数字时钟属性面板（DigitalClockPropertBaseViewModel）
/// </summary>
public partial class DigitalClockPropertyControl : UserControl
{
    public DigitalClockPropertyControl()
    {
        InitializeComponent();
    }
}
