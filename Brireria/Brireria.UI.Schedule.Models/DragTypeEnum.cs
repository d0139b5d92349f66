namespace Brireria.UI.Schedule.Models;

/// <summary>
/// 周历上绘制节目约束的方式：决定重叠时的排道
/// </summary>
public enum DragTypeEnum
{
    /// <summary>拖到某天的表头：整天一条，重排七列</summary>
    SingleDay,
    /// <summary>单条约束重绘</summary>
    SingleConstraint,
    /// <summary>新拖入：排在重叠组的下一道</summary>
    DragIn,
    /// <summary>上下拉伸：保留给定的道，重排七列</summary>
    UpDownDrag,
    /// <summary>跨天拖动：不重排</summary>
    CrossDayDrag,
}
