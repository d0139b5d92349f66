/*
 * Holds one window's placement as four percentage values, with no range checks on them.
 */
namespace Brireria.UI.Program.Models;

/// <summary>
/// 布局中的一个窗口：位置与大小都是节目宽高的百分比（0-100）
/// </summary>
public class LayoutBorder
{
    public double PercentX { get; set; }

    public double PercentY { get; set; }

    public double PercentWidth { get; set; }

    public double PercentHeight { get; set; }
}
