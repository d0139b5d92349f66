/*
 * Builds the week grid in code. HeaderGrid and EditGrid each get a fixed time column and seven
 * star-sized day columns. EditGrid gets 1440 minute rows, and each day header becomes a drop
 * target. The view model gets the grid, the scroll host and week-change callbacks. ShowWeek is the
 * one path that sets WeekDays and Now, relabels the headers and redraws. As the drop handler, this
 * class routes program drags (PlayListData) to the view model's header, bar or cell handlers, and
 * sends other drags inside EditGrid to the view model's own preview and drop. A program dropped
 * anywhere becomes a whole-day drop on that day.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Schedule.View.Component;
using Brireria.UI.Schedule.ViewModel;
using GongSolutions.Wpf.DragDrop;

namespace Brireria.UI.Schedule.View;

/// <summary>
/// 排期周历：时间列加周日到周六 7 个日列，每行一分钟。节目从节目列表拖到日表头即在该天整天播放；
/// 节目条可拖到别的时间、上下拉伸、删除。
/// </summary>
public partial class ScheduleEditArea : UserControl, IDropTarget
{
    /// <summary>
    /// Used both to build the time column and to map pointer X to a day column in TargetUnder; both
    /// must agree.
    /// </summary>
    private const double TimeColumnWidth = 50;

    private readonly List<TextBlock> _dayHeaders = new();

    public ScheduleEditArea()
    {
        InitializeComponent();
        ViewModel = new ScheduleEditAreaViewModel(null);
        DataContext = ViewModel;

        foreach (var grid in new[] { HeaderGrid, EditGrid })
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(TimeColumnWidth) });
            for (int i = 0; i < 7; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition());
            }
        }
        for (int i = 0; i < 1440; i++)
        {
            // Each row is GridRowHeight / SmallestUnit tall; for example, GridRowHeight 60 with
            // SmallestUnit 60 would make each row 1 unit high.
            EditGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(ViewModel.GridRowHeight / ViewModel.SmallestUnit) });
        }
        for (int hour = 0; hour < 24; hour++)
        {
            var label = new TextBlock { Text = $"{hour:00}:00" };
            Grid.SetRow(label, hour * ViewModel.SmallestUnit);
            Grid.SetRowSpan(label, ViewModel.SmallestUnit);
            EditGrid.Children.Add(label);
        }
        // 表头只有一行；Grid.Row 记的是第几天（1–7），Drop2BorderDay 由它取日期
        for (int day = 1; day <= 7; day++)
        {
            var header = new Border { Background = System.Windows.Media.Brushes.Transparent, Child = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center } };
            Grid.SetColumn(header, day);
            // Grid places a Row beyond the defined rows in the last row, so all headers still
            // render in HeaderGrid's single row.
            Grid.SetRow(header, day);
            GongSolutions.Wpf.DragDrop.DragDrop.SetDropHandler(header, this);
            GongSolutions.Wpf.DragDrop.DragDrop.SetIsDropTarget(header, true);
            HeaderGrid.Children.Add(header);
            _dayHeaders.Add((TextBlock)header.Child);
        }
        GongSolutions.Wpf.DragDrop.DragDrop.SetDropHandler(EditGrid, this);
        GongSolutions.Wpf.DragDrop.DragDrop.SetIsDropTarget(EditGrid, true);

        ViewModel.SetGrid(EditGrid);
        ViewModel.DragScrollHost = ScrollHost;
        ViewModel.GoToTodayAction = () => ShowWeek(DateTime.Today);
        ViewModel.DateChanged = ShowWeek;
        // Day columns share the star width, so column 1 stands for all of them. TargetUnder needs
        // a positive value here to resolve a column.
        EditGrid.SizeChanged += (_, _) => ViewModel.GridColumnWidth = EditGrid.ColumnDefinitions[1].ActualWidth;
        ShowWeek(DateTime.Today);
    }

    public ScheduleEditAreaViewModel ViewModel { get; }

    /// <summary>
    /// 打开排期（null 时清空）
    /// </summary>
    public void LoadSchedule(ScheduleData data)
    {
        ViewModel.LoadParams(data);
    }

    /// <summary>
    /// date 所在一周，从周日到周六
    /// </summary>
    public static List<DateTime> GetCurrentWeekDaysFromSundayToSaturday(DateTime date)
    {
        // Example: a Wednesday has DayOfWeek 3, so it steps back 3 days; a Sunday stays where it
        // is.
        var sunday = date.Date.AddDays(-(int)date.DayOfWeek);
        return Enumerable.Range(0, 7).Select(i => sunday.AddDays(i)).ToList();
    }

    private void ShowWeek(DateTime date)
    {
        ViewModel.WeekDays = GetCurrentWeekDaysFromSundayToSaturday(date);
        ViewModel.Now = date;
        for (int i = 0; i < 7; i++)
        {
            // The ddd part uses the current culture's short day names.
            _dayHeaders[i].Text = ViewModel.WeekDays[i].ToString("MM-dd ddd");
        }
        // The draw is not awaited, so the headers show the new dates before the redraw finishes.
        _ = ViewModel.DrawGrid();
    }

    /// <summary>
    /// WeekDays[0] is the Sunday, so this lands on the Sunday of the previous week.
    /// </summary>
    private void OnPreviousWeekClick(object sender, RoutedEventArgs e) => ShowWeek(ViewModel.WeekDays[0].AddDays(-7));

    private void OnNextWeekClick(object sender, RoutedEventArgs e) => ShowWeek(ViewModel.WeekDays[0].AddDays(7));

    // 点到周历即取得焦点，Delete 才能删去选中的节目条
    private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => Focus();

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete)
        {
            ViewModel.DeleteProgram();
        }
    }

    /// <summary>
    /// A PlayListData source means a program dragged in from the program list, not a bar moved
    /// inside the grid.
    /// </summary>
    private static bool IsProgram(IDropInfo dropInfo) => dropInfo.DragInfo?.SourceItem is PlayListData;

    /// <summary>
    /// 节目拖到日表头走 DragOverHeader，拖到节目条上走 DragOverConstriant，拖到周历格子上走 DragOverBorder；
    /// 节目条在周历上拖动走编辑区自己的预览
    /// </summary>
    public void DragOver(IDropInfo dropInfo)
    {
        // Any target other than EditGrid is one of the day headers.
        if (dropInfo.VisualTarget != EditGrid)
        {
            if (IsProgram(dropInfo))
            {
                ViewModel.DragOverHeader(dropInfo);
                return;
            }
            dropInfo.Effects = DragDropEffects.None;
            return;
        }
        if (IsProgram(dropInfo))
        {
            var target = TargetUnder(dropInfo);
            if (target is ScheduleConstriant)
                ViewModel.DragOverConstriant(new TargetDropInfo(dropInfo, target));
            else if (target != null)
                ViewModel.DragOverBorder(new TargetDropInfo(dropInfo, target));
            else
                dropInfo.Effects = DragDropEffects.None;
            return;
        }
        // Drags that are not programs, such as bars being moved, use the view model's own preview.
        ViewModel.DragOver(dropInfo);
    }

    /// <summary>
    /// A single reused Border that is never added to the grid. Only its Grid.Row and Grid.Column
    /// are read. Because it is shared, a wrapper built around it sees later changes to it.
    /// </summary>
    private readonly Border _cell = new();

    /// <summary>
    /// 指针下的节目条；否则是记着所在分钟行与日列的格子（编辑区按 Grid 行列读目标）；时间列上为 null
    /// </summary>
    private UIElement TargetUnder(IDropInfo dropInfo)
    {
        // Walks up from the element under the pointer and stops at EditGrid, so a hit anywhere
        // inside a bar finds that bar.
        for (var hit = EditGrid.InputHitTest(dropInfo.DropPosition) as DependencyObject; hit != null && hit != EditGrid; hit = VisualTreeHelper.GetParent(hit))
        {
            if (hit is ScheduleConstriant constriant)
                return constriant;
        }
        var pos = dropInfo.DropPosition;
        // The time column, or an unmeasured column width, yields null, and callers then refuse the
        // drop.
        if (pos.X < TimeColumnWidth || ViewModel.GridColumnWidth <= 0)
            return null;
        // Example: X 290 with a column width of 120 gives (290-50)/120 = 2, so column 3. Points
        // past the last column stay at 7.
        Grid.SetColumn(_cell, Math.Min(7, 1 + (int)((pos.X - TimeColumnWidth) / ViewModel.GridColumnWidth)));
        // Example: GridRowHeight 60 and SmallestUnit 60 map Y 615 to row 615. Rows are clamped
        // into 0..1439.
        Grid.SetRow(_cell, Math.Clamp((int)(pos.Y * ViewModel.SmallestUnit / ViewModel.GridRowHeight), 0, 1439));
        return _cell;
    }

    /// <summary>
    /// 同一次拖放，目标换成 target
    /// </summary>
    private sealed class TargetDropInfo(IDropInfo inner, UIElement target) : IDropInfo
    {
        public DragInfo DragInfo => inner.DragInfo;
        public object Data => inner.Data;
        public Point DropPosition => inner.DropPosition;
        public UIElement VisualTarget => target;
        /// <summary>
        /// Forwards to the real drag, so effects set on the wrapper take effect.
        /// </summary>
        public DragDropEffects Effects { get => inner.Effects; set => inner.Effects = value; }
    }

    public void DragLeave(IDropInfo dropInfo)
    {
        ViewModel.DragLeave(dropInfo);
    }

    public void Drop(IDropInfo dropInfo)
    {
        // Header targets and every program drag enter here; only non-program drags inside EditGrid
        // pass below.
        if (dropInfo.VisualTarget != EditGrid || IsProgram(dropInfo))
        {
            if (IsProgram(dropInfo))
            {
                // 落在周历上的节目同落在该天的日表头：日表头的 Grid.Row 是第几天
                if (dropInfo.VisualTarget == EditGrid)
                {
                    var target = TargetUnder(dropInfo);
                    if (target == null)
                    {
                        ViewModel.DragLeave(dropInfo);
                        return;
                    }
                    // Copies the day column (1–7) into Row, so that Drop2BorderDay reads the cell
                    // as it reads a day header.
                    Grid.SetRow(_cell, Grid.GetColumn(target));
                    dropInfo = new TargetDropInfo(dropInfo, _cell);
                }
                // 落下时再判一次该天能否放（过去的日子不行）
                ViewModel.DragOverHeader(dropInfo);
                // DragOverHeader sets Effects to None for a day that cannot take the program, so
                // the drop is skipped.
                if (dropInfo.Effects != DragDropEffects.None)
                {
                    ViewModel.Drop2BorderDay(dropInfo);
                }
            }
            // Always called, so the drag preview is cleared whether or not the drop was applied.
            ViewModel.DragLeave(dropInfo);
            return;
        }
        // Within EditGrid, only a dragged bar is dropped; any other source is ignored.
        if (dropInfo.DragInfo?.SourceItem is ScheduleConstriant)
        {
            ViewModel.Drop(dropInfo);
        }
    }
}
