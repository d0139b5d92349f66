/*
 * Drag source for the bottom tab items; it offers each item's DragData as a copy. Dragging is
 * refused for items that are not AbsDragWidgetItem and for a WidgetMediaStore whose CanAddToScreen
 * is false; other DragData, including null, may be dragged.
 */
using System.Windows;
using GongSolutions.Wpf.DragDrop;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Program.Models;

namespace Brireria.UI.Program.Helper;

/// <summary>
/// 底部标签条目的拖动：把条目的数据（如 WidgetMediaStore）拖到画布；当前节目不支持的媒体不能拖
/// </summary>
public class TabItemDragHandler : IDragSource
{
    /// <summary>
    /// 节目的宽高与类型，画布按它们放置拖入的媒体
    /// </summary>
    public int ProgramWidth { get; set; } = 100;

    public int ProgramHeight { get; set; } = 100;

    public ProgramType ProgramType { get; set; }

    public bool CanStartDrag(DragInfo dragInfo) =>
        dragInfo.SourceItem is AbsDragWidgetItem item && item.DragData is not WidgetMediaStore { CanAddToScreen: false };

    public void StartDrag(DragInfo dragInfo)
    {
        // Rechecks the rule, so a StartDrag call alone never sets data for a refused item.
        if (dragInfo.SourceItem is AbsDragWidgetItem item && CanStartDrag(dragInfo))
        {
            dragInfo.Data = item.DragData;
            dragInfo.Effects = DragDropEffects.Copy;
        }
    }

    public void Dropped(IDropInfo dropInfo)
    {
    }
}
