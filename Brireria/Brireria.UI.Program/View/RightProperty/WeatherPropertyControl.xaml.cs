/*
 * Code-behind that only initializes the XAML-declared content of this WPF property panel.
 */
using System.Windows.Controls;

namespace Brireria.UI.Program.View.RightProperty;

/// <summary>
/// 天气属性面板（WeatherPropertyControlViewModel）
/// </summary>
public partial class WeatherPropertyControl : UserControl
{
    public WeatherPropertyControl()
    {
        InitializeComponent();
    }
}
