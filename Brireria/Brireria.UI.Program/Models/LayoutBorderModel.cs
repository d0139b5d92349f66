/*
 * Named list of layout windows; the list starts empty, not null.
 */
namespace Brireria.UI.Program.Models;

/// <summary>
/// 一个布局（预设宫格或用户保存的自定义布局）：名称与它的窗口
/// </summary>
public class LayoutBorderModel
{
    public string Name { get; set; } = string.Empty;

    public List<LayoutBorder> LayoutBorders { get; set; } = new List<LayoutBorder>();
}
