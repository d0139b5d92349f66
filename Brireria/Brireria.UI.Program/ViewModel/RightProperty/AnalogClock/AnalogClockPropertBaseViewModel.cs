/*
 * Gives the clock panels a static helper that turns colour text into a SolidColorBrush and reports
 * failure by returning false instead of throwing.
 */
using System.Windows.Media;

namespace Brireria.UI.Program.ViewModel.RightProperty.AnalogClock;

/// <summary>
/// 模拟时钟属性面板；时钟类面板共用它的颜色换算
/// </summary>
public class AnalogClockPropertBaseViewModel : WidgetPropertyBaseViewModel
{
    /// <summary>
    /// 颜色文字（如 "#FF000000"）转为画刷，转换不了时为 false
    /// </summary>
    public static bool ConvertStringToSolidColorBrush(string? color, out SolidColorBrush brush)
    {
        // On every false return the out brush is null despite its non-nullable type, so callers
        // must check the result first.
        brush = null!;
        if (string.IsNullOrWhiteSpace(color))
        {
            return false;
        }

        try
        {
            brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
