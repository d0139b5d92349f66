namespace Brireria.UI.Program.Models;

/// <summary>
/// 任务中心要显示的页签
/// </summary>
public enum TableItemIndex
{
    Send,
    Failed,
}
