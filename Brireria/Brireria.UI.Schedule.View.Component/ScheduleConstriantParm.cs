/*
 * Lane placement for one bar. It is observable, so ScheduleConstriant redoes its layout on any
 * change. OverlapCount starts at 1, which makes the bar fill its whole column.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Schedule.View.Component;

/// <summary>
/// 节目条在所在日列的排道：同列重叠的 OverlapCount 条并排，本条在第 MarginIndex 道
/// </summary>
public class ScheduleConstriantParm : ViewModelBase
{
    private int _marginIndex;
    private int _overlapCount = 1;

    public int MarginIndex { get => _marginIndex; set => SetProperty(ref _marginIndex, value); }

    public int OverlapCount { get => _overlapCount; set => SetProperty(ref _overlapCount, value); }
}
