/*
 * A bar for one program constraint inside a day column of the week grid. It fits itself into a
 * lane: its width is the column width divided by the overlap count, and its left margin is the
 * lane index times that width. These are recomputed when the lane parameters, the bound data, or
 * that data's ColumnWidth change. Drags of the top and bottom thumbs are re-raised with this
 * control as sender, so handlers know which bar is being stretched. A body click marks the data
 * selected, and delete runs the enclosing ScheduleEditArea's delete command.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Schedule.View.Component;

/// <summary>
/// 周历上的一条节目约束：占所在日列的若干分钟行，与同列重叠的节目条分道并排
/// </summary>
public partial class ScheduleConstriant : UserControl
{
    private Schedule2Playlist _relData;

    public ScheduleConstriant()
    {
        InitializeComponent();
        ConstriantParm.PropertyChanged += (_, _) => UpdateLane();
        TopThumb.DragDelta += (_, e) => TopDragDeltaEventHandler?.Invoke(this, e);
        TopThumb.DragCompleted += (_, e) => TopDragDeltaCompEventHandler?.Invoke(this, e);
        BottomThumb.DragDelta += (_, e) => BottomDragDeltaEventHandler?.Invoke(this, e);
        BottomThumb.DragCompleted += (_, e) => BottomDragDeltaCompEventHandler?.Invoke(this, e);
    }

    public event DragDeltaEventHandler TopDragDeltaEventHandler;
    public event DragCompletedEventHandler TopDragDeltaCompEventHandler;
    public event DragDeltaEventHandler BottomDragDeltaEventHandler;
    public event DragCompletedEventHandler BottomDragDeltaCompEventHandler;

    /// <summary>
    /// 选中前调用（编辑区借此清掉其他节目条的选中）
    /// </summary>
    public Action SelectedChanged { get; set; }

    public ScheduleConstriantParm ConstriantParm { get; } = new ScheduleConstriantParm();

    public Schedule2Playlist RelData
    {
        get => _relData;
        set
        {
            if (_relData != null)
            {
                // Unsubscribing keeps the old data from holding this control and from still
                // driving its lane layout.
                _relData.PropertyChanged -= OnRelDataChanged;
            }
            _relData = value;
            if (_relData != null)
            {
                _relData.PropertyChanged += OnRelDataChanged;
            }
            UpdateLane();
        }
    }

    /// <summary>
    /// 同列中与 other 的分钟行有交叠
    /// </summary>
    public bool IntersectsWith(ScheduleConstriant other)
    {
        int row = Grid.GetRow(this), otherRow = Grid.GetRow(other);
        // Row spans are half-open: a bar at row 10 with span 5 covers rows 10–14, so a bar
        // starting at row 15 does not intersect it.
        return row < otherRow + Grid.GetRowSpan(other) && otherRow < row + Grid.GetRowSpan(this);
    }

    private void OnRelDataChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Schedule2Playlist.ColumnWidth))
        {
            UpdateLane();
        }
    }

    private void UpdateLane()
    {
        // Example: ColumnWidth 120 and OverlapCount 3 give a lane of 40, and MarginIndex 2 puts
        // the left margin at 80. An OverlapCount of 0 counts as 1.
        var count = Math.Max(1, ConstriantParm.OverlapCount);
        var laneWidth = (_relData?.ColumnWidth ?? 0) / count;
        // With no data, or a column width not yet measured, the previous size and margin are kept.
        if (laneWidth <= 0)
        {
            return;
        }
        Width = laneWidth;
        // MarginIndex is clamped into 0..count-1, so an index 5 with 3 lanes sits in lane 2. The
        // top and bottom margins are kept.
        Margin = new Thickness(Math.Clamp(ConstriantParm.MarginIndex, 0, count - 1) * laneWidth, Margin.Top, 0, Margin.Bottom);
    }

    private void OnBodyClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Runs before this bar is selected, so the clearing of other bars cannot undo this bar's
        // selection.
        SelectedChanged?.Invoke();
        RelData.IsSelected = true;
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        DependencyObject parent = this;
        // If no ScheduleEditArea is an ancestor, the loop ends at null and the delete does
        // nothing.
        while (parent != null && parent is not ScheduleEditArea)
        {
            parent = VisualTreeHelper.GetParent(parent);
        }
        (parent as ScheduleEditArea)?.ViewModel.DeleteProgramCommand.Execute(RelData);
    }
}
