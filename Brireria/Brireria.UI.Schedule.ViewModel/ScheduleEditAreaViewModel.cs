/*
 * Edits one week of a schedule on a WPF grid. Each grid column after the first is a day of
 * WeekDays, and each grid row is one minute of the day. Every Schedule2Playlist relation is drawn
 * as one ScheduleConstriant per matching day at row = start minute and span = duration in minutes.
 * Controls in the same column that intersect are grouped with union-find and numbered by
 * MarginIndex and OverlapCount for side-by-side layout. Thumb drags resize an item in 15-minute
 * steps, and GongSolutions drag-drop moves or reorders it with a snapped preview and edge
 * auto-scroll. Changes are written back through Schedule2PlayListService, and the isEditing flag
 * mutes the relations' change callbacks while a rebuild runs.
 */
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Bll.Schedule;
using Brireria.Core.Program.Manager;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Schedule.Helper;
using Brireria.UI.Schedule.Models;
using Brireria.UI.Schedule.View;
using Brireria.UI.Schedule.View.Component;
using GongSolutions.Wpf.DragDrop;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Program;
using System.Windows.Threading;

namespace Brireria.UI.Schedule.ViewModel
{
    /// <summary>
    /// Serves as the GongSolutions drop handler for every ScheduleConstriant that
    /// BuildSchedulingItem creates, so Drop and DragOver handle drags that start on drawn items.
    /// </summary>
    public class ScheduleEditAreaViewModel : ViewModelBase, IDropTarget
    {
        public Grid EditGrid { get; set; }

        /// <summary>Edge auto-scroll host when dragging near the top/bottom of the grid.</summary>
        public ScrollViewer DragScrollHost { get; set; }

        /// <summary>
        /// Auto-scroll starts when the pointer is within 40 px of the viewport's top or bottom
        /// edge. Speed grows linearly to at most 14 px per timer tick at the very edge.
        /// </summary>
        private const double DragAutoScrollBandPx = 40d;
        private const double DragAutoScrollMaxSpeed = 14d;
        /// <summary>
        /// Created on first use by UpdateDragAutoScroll and reused for later drags. Only
        /// StopDragAutoScroll stops it.
        /// </summary>
        private DispatcherTimer _dragAutoScrollTimer;
        /// <summary>
        /// Signed scroll amount per tick: negative scrolls up, positive scrolls down, and zero
        /// means stopped.
        /// </summary>
        private double _dragAutoScrollSpeed;
        /// <summary>
        /// Pointer Y in viewport coordinates from the last DragOver. Ticks add the scroll offset to
        /// it to find the grid row under a pointer that has not moved. Null means no auto-scroll is
        /// active.
        /// </summary>
        private double? _lastDragViewportY;

        /// <summary>
        /// Setting the width also pushes it into the RelData of every drawn constraint, so existing
        /// items lay out against the new column width. BuildSchedulingItem copies it into new
        /// items.
        /// </summary>
        public double GridColumnWidth
        {
            get => _gridColumnWidth;
            set
            {
                _gridColumnWidth = value;
                foreach (ScheduleConstriant item in Constriants)
                {
                    item.RelData.ColumnWidth = value;
                }
            }
        }
        private double _gridColumnWidth;

        public double GridRowHeight { get; set; } = 64;

        public double SmallPixel { get; set; }

        /// <summary>
        /// Multiplier that turns an hour into grid rows, so a row is one minute. For example, 09:30
        /// becomes 9 * 60 + 30 = 570.
        /// </summary>
        public int SmallestUnit { get; set; } = 60;

        /// <summary>
        /// Step in minutes (and so in rows) used for snapping, thumb resizing and the minimum item
        /// length.
        /// </summary>
        public int SmallDragUnit { get; set; } = 15;
        /// <summary>
        /// Callback run by AddNewScheduleCommand with the new item's start and end.
        /// </summary>
        public readonly Action<DateTime, DateTime> AddNewSchedule;

        /// <summary>
        /// Builds the brush palettes first, so colour lookups never see empty lists once
        /// construction has finished.
        /// </summary>
        public ScheduleEditAreaViewModel(Action<DateTime, DateTime> addNewSchedule)
        {
            InitColor();
            this.AddNewSchedule = addNewSchedule;
        }


        private DateTime now = DateTime.Now;
        public DateTime Now
        {
            get => now;
            set
            {
                now = value;
                RaisePropertyChanged("Now");
            }
        }

        /// <summary>
        /// Seven dates from Sunday to Saturday. Index i is drawn in grid column i + 1, and most
        /// drawing code does nothing when fewer than seven are present.
        /// </summary>
        public List<DateTime> WeekDays { get; set; } = new List<DateTime>();

        /// <summary>
        /// Every drawn control. A relation that covers several days has one control per day, all
        /// sharing the same RelData.
        /// </summary>
        public List<ScheduleConstriant> Constriants { get; set; } = new List<ScheduleConstriant>();

        /// <summary>
        /// Removed from the grid and cleared along with the constraints whenever visuals are
        /// cleared or rebuilt.
        /// </summary>
        public List<ScheduleThumb> ScheduleThumbs { get; set; } = new List<ScheduleThumb>();

        public List<ScheduleThumb> TempScheduleThumbs { get; set; } = new List<ScheduleThumb>();

        /// <summary>
        /// Six full brushes, indexed modulo their count by GetColorBrush. OpcSolidColors holds the
        /// matching translucent brushes.
        /// </summary>
        public List<SolidColorBrush> SolidColors { get; set; } = new List<SolidColorBrush>();
        public List<SolidColorBrush> OpcSolidColors { get; set; } = new List<SolidColorBrush>();

        /// <summary>
        /// Single reusable preview box. DrawPreviewBorders uses it as the first segment, and the
        /// DragOverBorder and DragOverConstriant paths use it as the four-hour box.
        /// </summary>
        private readonly Border dragBorder = new Border();

        /// <summary>
        /// Whole-day preview box used by DragOverHeader.
        /// </summary>
        private readonly Border dragBorderDay = new Border();

        // Multi-segment preview borders (one per day a cross-day constraint touches).
        private readonly List<Border> dragPreviewBorders = new List<Border>();

        /// <summary>
        /// Snapped row of the last preview drawn, or -1 when none is shown. Drop2Border prefers it
        /// so the item lands where the box was. ClearPreviewBorders resets it.
        /// </summary>
        private int _lastPreviewRow = -1;
        /// <summary>
        /// Column of the last single-segment preview. Used by RedrawPreviewAtRow when
        /// _lastPreviewColumns is empty.
        /// </summary>
        private int _lastPreviewColumn = 1;
        /// <summary>
        /// Columns of the last multi-segment preview. Empty means a single-segment preview.
        /// </summary>
        private readonly HashSet<int> _lastPreviewColumns = new HashSet<int>();
        /// <summary>
        /// Row span reused by RedrawPreviewAtRow during auto-scroll. It starts at 240, the span
        /// used when the dragged source is not a constraint.
        /// </summary>
        private int _lastPreviewRowSpan = 240;

        /// <summary>
        /// Invoked when selecting a relation should move the displayed week. It receives the
        /// relation's start date.
        /// </summary>
        public Action<DateTime> DateChanged { get; set; }

        public Schedule2Playlist ChangedSchedule2Playlist { get; set; }
        /// <summary>
        /// Reacts to selecting a relation. Selecting the same Uuid again does nothing until
        /// ClearVisuals forgets it. A relation that starts in the future and falls in a different
        /// week than the displayed one replaces WeekDays and raises DateChanged. The weeks are
        /// compared by their first day only, and the week is only switched when both lists are
        /// non-empty.
        /// </summary>
        public void SelectedSchedule2PlaylistChanged(Schedule2Playlist schedule2Playlist)
        {
            if (DateChanged == null || schedule2Playlist == null || 
                (ChangedSchedule2Playlist != null && schedule2Playlist.Uuid == ChangedSchedule2Playlist.Uuid))
                return;

            // A fresh RepeatMode is passed to RepeatModeExpand.Init together with the relation.
            // Only its StartDate is read afterwards.
            RepeatMode rm = new RepeatMode();
            RepeatModeExpand.Init(rm, schedule2Playlist);
            if (rm.StartDate > DateTime.Now)
            {
                // The week containing the start date, as returned by ScheduleEditArea. Its Sunday
                // is compared with the displayed Sunday.
                var weekDays = ScheduleEditArea.GetCurrentWeekDaysFromSundayToSaturday(rm.StartDate.Date);
                if (weekDays.Count > 0 && WeekDays.Count > 0 && weekDays[0] != WeekDays[0])
                {
                    WeekDays = weekDays;
                    DateChanged.Invoke(rm.StartDate);
                }
            }
            ChangedSchedule2Playlist = schedule2Playlist;
        }

        #region 添加
        /// <summary>
        /// 配置
        /// </summary>
        public ICommand AddNewScheduleCommand
        {
            get
            {
                // A new command object is built on each read. Its only action requests a new item
                // from now until 23:59:59 today.
                return new DelegateCommand<object>(res =>
                {
                    // Today.AddDays(1).AddSeconds(-1) is one second before midnight, so the range
                    // ends at 23:59:59 today.
                    AddNewSchedule(DateTime.Now, DateTime.Today.AddDays(1).AddSeconds(-1));

                }, arg => true);
            }
        }
        #endregion


        public ScheduleData Schedule
        {
            get => _schedule;
            set
            {
                _schedule = value;
                RaisePropertyChanged("Schedule");
            }
        }

        private ScheduleData _schedule;

        /// <summary>
        /// Default to empty lambdas so that invoking them before a host assigns them does nothing.
        /// </summary>
        public Action GoToTodayAction { get; set; } = () => { };
        public Action LoadParmAction { get; set; } = () => { };

        /// <summary>
        /// While true, the relations' ChangeAction and DragChangeAction return at once.
        /// ProcessOverlappingObjects then sorts by ConstraintPriority instead of MarginIndex, and
        /// SetMarginIndex numbers groups 0..n-1 directly.
        /// </summary>
        private bool isEditing;

        /// <summary>
        /// Removes every drawn control from the grid, empties the lists, and forgets the schedule
        /// and the last selected relation. It also leaves editing mode.
        /// </summary>
        public void ClearVisuals()
        {
            isEditing = false;
            Constriants?.ForEach(r => EditGrid?.Children.Remove(r));
            Constriants?.Clear();
            ScheduleThumbs?.ForEach(r => EditGrid?.Children.Remove(r));
            ScheduleThumbs?.Clear();
            TempScheduleThumbs?.Clear();
            this.Schedule = null;
            ChangedSchedule2Playlist = null;
        }

        /// <summary>
        /// Loads a schedule into the editor; null clears everything instead. Colours are assigned
        /// by list position, the grid is redrawn, and each relation gets its change callbacks
        /// wired.
        /// </summary>
        public void LoadParams(ScheduleData data)
        {
            if (data == null)
            {
                ClearVisuals();
                return;
            }
            isEditing = true;
            this.Schedule = data;
            foreach (var sp in data.RelationList)
            {
                // Position in RelationList drives the colour. If the same relation is listed
                // twice, both entries get the first position.
                int idx = this.Schedule.RelationList.IndexOf(sp);
                if (idx < 0)
                {
                    idx = 0;
                }
                // SelectedBrush comes from the full palette and NormalBrush from the translucent
                // one, both at the same index.
                sp.SelectedBrush = GetColorBrush(idx);
                sp.SelectClrIndex = idx;
                sp.NormalBrush = GetColorBrushOpc(idx);
            }

            // DrawGrid is started without awaiting it. The lines below therefore run once it
            // reaches its first pending await, which can be before its controls have loaded.
            // DrawGrid's finally later clears isEditing.
            DrawGrid();
            // Iterates over a copy, so SetChangeAction cannot disturb the enumeration.
            this.Schedule.RelationList.ToList().ForEach((Schedule2Playlist r) =>
            {
                SetChangeAction(r);
            });
            // With nothing drawn, editing mode is left here, so the relations' callbacks are not
            // left muted.
            if (Constriants.Count == 0)
            {
                isEditing = false;
            }

            LoadParmAction?.Invoke();
        }

        public void SetGrid(Grid grid)
        {
            EditGrid = grid;
        }


        public ICommand GoToTodayCommand
        {
            get
            {
                // Built once and cached in _goToTodayCommand. It forwards to GoToTodayAction.
                return _goToTodayCommand ?? (_goToTodayCommand = new DelegateCommand<object>(GoToToday, arg => true));
            }
        }
        private ICommand _goToTodayCommand;

        private void GoToToday(object obj)
        {
            GoToTodayAction?.Invoke();
        }

        #region 删除节目
        /// <summary>
        /// 配置
        /// </summary>
        public ICommand DeleteProgramCommand
        {
            get
            {
                if (_deleteProgramCommand == null)
                    _deleteProgramCommand = new DelegateCommand<object>(OnDeleteProgramCommand);
                return _deleteProgramCommand;
            }
        }

        private ICommand _deleteProgramCommand;

        /// <summary>
        /// Deletes the relation passed as the command parameter. The list and the visuals are
        /// changed only when the service reports the database delete succeeded. DeleteAction then
        /// recomputes the size and removes the relation's controls. If the deleted item was
        /// selected, selection moves to the first remaining constraint.
        /// </summary>
        private void OnDeleteProgramCommand(object parameter)
        {
            var param = parameter as Schedule2Playlist;
            if (param != null)
            {
                if (Schedule == null || Schedule.RelationList == null)
                {
                    return;
                }
                if (NormalSingleton<Schedule2PlayListService>.Instance.DeleteScheduleRelation(param.Uuid))
                {
                    Schedule?.RelationList.Remove(param);
                    param.DeleteAction?.Invoke(param);

                    // 恢复选中项
                    if (param.IsSelected)
                    {
                        // Read after DeleteAction has removed the deleted relation's controls, so
                        // a control of a different relation is chosen. When nothing is left, no
                        // item is selected.
                        var target = Constriants.FirstOrDefault();
                        if (target == null)
                        {
                            return;
                        }
                        // SelectedChanged clears IsSelected on every drawn relation, and the next
                        // line then marks only the target.
                        target?.SelectedChanged?.Invoke();
                        target.RelData.IsSelected = true;
                    }
                }
            }
        }


        /// <summary>
        /// Deletes whichever relation in RelationList is marked IsSelected, following the same
        /// service-first order as OnDeleteProgramCommand. Afterwards it always selects the first
        /// remaining constraint.
        /// </summary>
        public void DeleteProgram()
        {
            if (Schedule == null || Schedule.RelationList == null)
            {
                return;
            }

            var selectedItem = Schedule.RelationList.FirstOrDefault(r => r.IsSelected);

            if (selectedItem == null)
                return;

            if (NormalSingleton<Schedule2PlayListService>.Instance.DeleteScheduleRelation(selectedItem.Uuid))
            {
                Schedule?.RelationList.Remove(selectedItem);
                selectedItem.DeleteAction?.Invoke(selectedItem);

                // 恢复选中项
                var target = Constriants.FirstOrDefault();
                if (target == null)
                {
                    return;
                }
                target?.SelectedChanged?.Invoke();
                target.RelData.IsSelected = true;
            }
        }
        #endregion


        /// <summary>
        /// Rebuilds every control for the displayed week from Schedule.RelationList. When controls
        /// already existed, the grid is hidden with Opacity 0 during the rebuild so half-built
        /// layouts are not seen. The finally restores the opacity even on early return or
        /// exception.
        /// </summary>
        public async Task DrawGrid()
        {
            isEditing = true;

            // A first draw onto an empty grid is not hidden. There is nothing stale to mask.
            var oldConstraintCount = Constriants?.Count ?? 0;
            var hideGridDuringRebuild = oldConstraintCount > 0 && EditGrid != null;
            var gridOpacityBeforeHide = 1d;
            if (hideGridDuringRebuild && EditGrid != null)
            {
                gridOpacityBeforeHide = EditGrid.Opacity;
                EditGrid.Opacity = 0;
            }
            try
            {

                Constriants?.ForEach(r => EditGrid?.Children.Remove(r));

                Constriants?.Clear();

                ScheduleThumbs?.ForEach(r => EditGrid?.Children.Remove(r));

                ScheduleThumbs?.Clear();

                // Bails out after clearing, so the old week's items are not left behind. The
                // finally still restores the opacity.
                if (WeekDays == null || WeekDays.Count < 7 || Schedule == null)
                {
                    isEditing = false;
                    return;
                }

                foreach (var itemData in Schedule.RelationList)
                {
                    if (itemData != null && itemData.ConstraintStartTime != null && itemData.ConstraintEndTime != null)
                    {
                        // Constraint times are stored as offset strings, and ConvertDateTime turns
                        // them into local DateTimes.
                        DateTime StartTimeItem = ConvertDateTime(itemData.ConstraintStartTime);
                        DateTime EndTimeItem = ConvertDateTime(itemData.ConstraintEndTime);

                        // Displayed days from the start date through the end date, inclusive. For
                        // example, a start on Tuesday 22:00 and an end on Thursday 01:00 gives
                        // Tuesday, Wednesday and Thursday.
                        var OkDays = WeekDays
                            .Where(x => x >= StartTimeItem.Date && x <= EndTimeItem.Date)
                            .ToList();

                        if (OkDays.Count == 0)
                            continue;

                        // Uses the defaults: isEdit true, so the colour follows the list position,
                        // and SingleConstraint, so the layout comes from each control's Loaded
                        // handler.
                        DrawDateToGrid(itemData, StartTimeItem, EndTimeItem, OkDays);
                    }
                }

                // 等待渲染
                await WaitForControlsLoadedAsync(Constriants);
            }
            finally
            {
                isEditing = false;
                if (hideGridDuringRebuild && EditGrid != null)
                {
                    // A saved value of 0 means this rebuild began while an earlier one still had
                    // the grid hidden, so the grid is shown again instead of staying hidden.
                    if (gridOpacityBeforeHide != 1)
                    {
                        NLogHelper.LogWarn(
                            $"排期周历门闩恢复值异常({gridOpacityBeforeHide}),发生过重绘交叠,疑似存0污染(PJLZ2-467348)");
                    }
                    EditGrid.Opacity = gridOpacityBeforeHide == 0 ? 1 : gridOpacityBeforeHide;
                }
            }
        }

        /// <summary>
        /// 单日节目时间轴绘制
        /// 可越界
        /// </summary>
        /// <param name="item"></param>
        public void DrawScheduleToGridSingle(Schedule2Playlist item)
        {
            // Draws one relation as a newly dragged-in item. It uses DragIn mode with isEdit
            // false, so it gets the next colour after the highest SelectClrIndex and the next
            // MarginIndex in its overlap group.
            if (WeekDays == null || WeekDays.Count < 7)
            {
                return;
            }
            if (item.ConstraintStartTime == null || item.ConstraintEndTime == null)
            {
                return;
            }
            DateTime StartTimeItem = ConvertDateTime(item.ConstraintStartTime);
            DateTime EndTimeItem = ConvertDateTime(item.ConstraintEndTime);

            var OkDays = WeekDays
                .Where(x => x >= StartTimeItem.Date && x <= EndTimeItem.Date)
                .ToList();

            if (OkDays.Count == 0)
                return;

            // Wires the relation's callbacks before its controls exist, so later edits to the
            // relation redraw it.
            SetChangeAction(item);

            DrawDateToGrid(item, StartTimeItem, EndTimeItem, OkDays, -1, false, DragTypeEnum.DragIn);
        }

        /// <summary>
        /// 单日节目时间轴绘制
        /// 涉及刷新时，建议调用 ClearScheduleAndThumb(删除节目)
        /// </summary>
        /// <param name="marginIndex">若为非负值，则指定排序优先级</param>
        public void DrawOneScheduleToGrid(Schedule2Playlist item, int marginIndex)
        {
            // Redraws one relation in place. Its old controls are removed first, and their colour
            // index is returned in index and reused as both colour and insert position.
            // marginIndex takes effect only when isUpDownDrag is set, which switches
            // BuildSchedulingItem to UpDownDrag mode.
            int index = 0;
            ClearScheduleAndThumb(item, ref index);
            if (WeekDays == null || WeekDays.Count < 7 || Schedule == null)
            {
                return;
            }
            if (item == null || item.ConstraintStartTime == null || item.ConstraintEndTime == null)
            {
                return;
            }
            DateTime StartTimeItem = ConvertDateTime(item.ConstraintStartTime);
            DateTime EndTimeItem = ConvertDateTime(item.ConstraintEndTime);

            var OkDays = WeekDays
                .Where(x => x >= StartTimeItem.Date && x <= EndTimeItem.Date)
                .ToList();

            if (OkDays.Count == 0)
                return;

            // SingleConstraint mode leaves MarginIndex unchanged; each control's Loaded handler
            // lays out its column instead.
            DrawDateToGrid(item, StartTimeItem, EndTimeItem, OkDays, index, false, DragTypeEnum.SingleConstraint, marginIndex);
        }

        /// <summary>
        /// Reports the relation's colour index through index. It uses SelectClrIndex when that is
        /// non-negative, and otherwise RelationList.Count, which is also used when the Uuid is not
        /// in the list. Every drawn control of the relation is then removed from both Constriants
        /// and the grid.
        /// </summary>
        private void ClearScheduleAndThumb(Schedule2Playlist item, ref int index)
        {
            var target = Schedule.RelationList.FirstOrDefault(r => r.Uuid == item.Uuid);
            if (target == null)
            {
                index = Schedule.RelationList.Count;
            }
            else
            {
                index = target.SelectClrIndex >= 0 ? target.SelectClrIndex : Schedule.RelationList.Count;
            }

            // 移除重复
            if (Constriants != null && Constriants.Count > 0)
            {
                List<ScheduleConstriant> targets = Constriants.FindAll(r => r.RelData.Uuid == item.Uuid);
                if (targets == null || targets.Count == 0)
                    return;

                targets.ForEach(r => Constriants.Remove(r));
                targets.ForEach(r => { EditGrid?.Children.Remove(r); });
            }
        }

        /// <summary>
        /// Adds one control per date on which the relation's cron allows it. Each day uses the same
        /// time-of-day range. For example, 08:30 to 10:00 gives row 8 * 60 + 30 = 510 and span 10 *
        /// 60 - 510 = 90.
        /// </summary>
        private void DrawDateToGrid(Schedule2Playlist item, DateTime StartTimeItem, DateTime EndTimeItem, List<DateTime> dates, int index = -1, bool isEdit = true, DragTypeEnum dragType = DragTypeEnum.SingleConstraint, int marginIndex = -1)
        {
            foreach (var itemDate in dates)
            {
                // DayOfWeek counts Sunday as 0, so the +1 gives the "1" (Sunday) to "7" (Saturday)
                // numbering used by AnalysisCron.
                int week = (int)itemDate.DayOfWeek + 1;
                // Recomputed for each date; the result does not depend on the date. A null or
                // empty list skips the day.
                var weekList = AnalysisCron(item, WeekDays);


                if (weekList == null || weekList.Count == 0)
                    continue;

                bool isMatch = weekList.Any(x => x == week.ToString());
                if (!isMatch)
                {
                    continue;
                }

                // Grid column = index in WeekDays + 1. Column 0 is never used for items.
                int col = WeekDays.FindIndex(x => x.Date == itemDate) + 1;

                int row = StartTimeItem.Hour;
                row *= SmallestUnit;

                // Adding the minute gives the minute of the day; a zero minute leaves the hour's
                // row unchanged.
                if (StartTimeItem.Minute != 0)
                {
                    row += StartTimeItem.Minute;
                }

                // End minute of the day minus start minute. An end at or before the start in clock
                // time, such as 22:00 to 01:00, makes the span 0 or negative and falls back to 15.
                int span = EndTimeItem.Hour;
                span *= SmallestUnit;
                span += EndTimeItem.Minute;
                span -= row;

                if (span <= 0)
                    span = 15;

                BuildSchedulingItem(item, col, row, span, isEdit, index, dragType, marginIndex);
            }
        }

        /// <summary>
        /// Returns the weekday numbers "1" to "7" on which the relation shows in the displayed
        /// week. The cron is read as seven space-separated fields, with day-of-month, month and
        /// day-of-week at positions 3, 4 and 5. An empty cron gives an empty list and a wrong field
        /// count gives null; in both cases the relation is not drawn.
        /// </summary>
        private List<string> AnalysisCron(Schedule2Playlist sp, List<DateTime> weekdays)
        {
            var cron = sp.ConstraintCron;
            if (string.IsNullOrEmpty(cron))
            {
                return new List<string> { };
            }

            string[] parts = cron.Split(' ');
            if (parts.Length != 7)
            {
                return null;
            }

            string dayOfMonth = parts[3];

            string month = parts[4];

            string dayOfWeek = parts[5];

            #region 月
            // All three fields being "*" means every day.
            if (dayOfMonth == "*" && month == "*" && dayOfWeek == "*")
            {
                return new List<string>(){"1", "2", "3", "4", "5", "6", "7"};
            }
            #endregion

            #region 周
            // A day-of-week list is used only when the month is "*". Its values, ranges ("2-6")
            // and day names ("MON,WED") become the weekday numbers "1" to "7".
            if (dayOfMonth == "*" || dayOfMonth == "?")
            {
                if (month == "*" && dayOfWeek != "*")
                {
                    return RepeatModeExpand.ExpandField(dayOfWeek, true).Select(x => x.ToString()).ToList();
                }
            }
            #endregion

            #region 日
            // A fixed day-of-month with any month and no weekday rule is mapped onto this week by
            // AnalysisMonth.
            if(dayOfMonth != "*")
            {
                if (month == "*")
                {
                    if (dayOfWeek == "*" || dayOfWeek == "?")
                    {
                        return AnalysisMonth(dayOfMonth);
                    }
                }
            }
            #endregion

            // 不重复排期，需要识别当前周固定日期
            var current = ConvertDateTime(sp.ConstraintStartTime);
            // Relies on WeekDays holding seven entries, which the drawing callers check before
            // calling.
            if (current.Date >= weekdays[0].Date && current.Date <= weekdays[6].Date)
            {
                return new List<string>() { ((int)ConvertDateTime(sp.ConstraintStartTime).DayOfWeek + 1).ToString()};
            }

            // 当前周无排期
            return null;
        }

        /// <summary>
        /// 1-28 日期可用
        /// </summary>
        /// <param name="dayOfMonth"></param>
        /// <returns></returns>
        private List<string> AnalysisMonth(string dayOfMonth)
        {
            // Maps day-of-month numbers to weekday numbers for the displayed week: if the 15th is
            // a Wednesday, "15" becomes "4", and so does "05" for the 5th. Days not in this week
            // are dropped.
            var dates = RepeatModeExpand.ExpandField(dayOfMonth, false).ToList();

            return WeekDays.Where(weekDay => dates.Contains(weekDay.Day)).Select(weekDay => ((int)weekDay.DayOfWeek + 1).ToString()).ToList();
        }

        // 实际的添加UserControl的方法
        public void BuildSchedulingItem(Schedule2Playlist itemData, int col, int row, int rowSpan, bool isEdit = false, int index = -1, DragTypeEnum dragType = DragTypeEnum.SingleDay, int marginIndex = 0)
        {
            ScheduleConstriant constriant = new ScheduleConstriant();

            // 选中
            constriant.SelectedChanged += () =>
            {
                if (Constriants.Count > 0)
                {
                    foreach (var item in Constriants.Where(item => item.RelData != null))
                    {
                        item.RelData.IsSelected = false;
                    }
                }
            };

            // 数据
            constriant.RelData = itemData;
            // The control is made its own DataContext. Setting it to null first makes the
            // assignment a change even if a context was already set.
            constriant.DataContext = null;
            constriant.DataContext = constriant;
            itemData.ColumnWidth = GridColumnWidth;

            constriant.Margin = new Thickness(0, 2, 0, 2);

            // 设置可拖放
            constriant.AllowDrop = false;
            // Drops are routed through GongSolutions' attached properties to this view model,
            // while WPF's own AllowDrop stays off.
            GongSolutions.Wpf.DragDrop.DragDrop.SetDropHandler(constriant, this);
            GongSolutions.Wpf.DragDrop.DragDrop.SetIsDropTarget(constriant, true);

            // 时间轴绘制
            // 固定项
            Grid.SetRow(constriant, row);
            Grid.SetRowSpan(constriant, rowSpan);
            Grid.SetColumn(constriant, col);

            // 自动序号
            int autoIndex = 0;
            // For existing items the colour follows the relation's position in RelationList. A
            // relation missing from the list gets -1 here, which the clamp below turns into 0.
            if (isEdit)
            {
                // 此处使用右侧“节目列表” SelectClrIndex 不正确
                // 正确的使用该项在 Schedule2Playlist 所有项中的索引
                autoIndex = Schedule.RelationList.IndexOf(itemData);
            }
            else
            {
                // For new items the colour is one past the highest SelectClrIndex. For example,
                // indexes 0, 2 and 3 give 4, and an empty list gives 0.
                int count = Schedule.RelationList.Count;
                int index1 = count > 0 ? Schedule.RelationList.Max(r => r.SelectClrIndex) : -1;
                autoIndex = index1 >= 0 ? (index1 + 1) : 0;
            }

            // 强制序号
            if (index != -1)
            {
                autoIndex = index;
            }

            // 若遇已绘制的节目，最大化继承序号
            var existConstriant = Constriants.FirstOrDefault(r => r.RelData.Uuid == itemData.Uuid);
            if (existConstriant != null && existConstriant.RelData.SelectClrIndex != -1)
            {
                autoIndex = existConstriant.RelData.SelectClrIndex;
            }

            if (autoIndex < 0)
                autoIndex = 0;

            // The brushes live on the shared RelData, so every segment of the relation is
            // recoloured.
            constriant.RelData.SelectedBrush = GetColorBrush(autoIndex);
            constriant.RelData.SelectClrIndex = autoIndex;
            constriant.RelData.NormalBrush = GetColorBrushOpc(autoIndex);

            constriant.Tag = isEdit;
            constriant.RelData.IsSelected = false;

            EditGrid?.Children.Add(constriant);
            constriant.TopDragDeltaEventHandler += TopThumb_DragDelta;
            constriant.TopDragDeltaCompEventHandler += TopThumb_DragDeltaComp;
            constriant.BottomDragDeltaEventHandler += BottomThumb_DragDelta;
            constriant.BottomDragDeltaCompEventHandler += BottomThumb_DragDeltaComp;

            // index doubles as the insert position when it is in range; otherwise the control is
            // appended.
            if (index >= 0 && index <= Constriants.Count)
            {
                Constriants.Insert(index, constriant);
            }
            else
            {
                Constriants.Add(constriant);
            }

            // 只有节目条(2)会发生重叠，需要处理
            if (isUpDownDrag)
            {
                dragType = DragTypeEnum.UpDownDrag;
            }

            // SingleConstraint, passed by DrawGrid and DrawOneScheduleToGrid, matches no case.
            // CrossDayDrag does nothing either. Both rely on Constriant_Loaded for their layout.
            switch (dragType)
            {
                case DragTypeEnum.DragIn:
                    {
                        // 此时只有该项，但是其他持有该项的item要同时处理
                        // 应该考虑编辑中所有项
                        constriant.ConstriantParm.MarginIndex = GetNextMarginIndex(constriant);
                        constriant.RelData.MarginIndex = constriant.ConstriantParm.MarginIndex;
                    }
                    break;
                case DragTypeEnum.SingleDay:
                    {
                        // Re-runs and persists the overlap layout for all seven day columns.
                        for (int i = 1; i <= 7; i++)
                        {
                            ControlOverlapOperate(i);
                        }
                    }
                    break;
                case DragTypeEnum.UpDownDrag:
                    {
                        constriant.ConstriantParm.MarginIndex = marginIndex;
                        constriant.RelData.MarginIndex = marginIndex;
                        for (int i = 1; i <= 7; i++)
                        {
                            ControlOverlapOperate(i);
                        }
                    }
                    break;
                case DragTypeEnum.CrossDayDrag:
                    {
                        break;
                    }
            }

            // Loaded can fire again if the control is re-added to the visual tree, and each time
            // it re-runs the layout for its column.
            constriant.Loaded += Constriant_Loaded;
        }
        /// <summary>
        /// 等待所有指定的WPF UserControl完成加载
        /// </summary>
        /// <param name="controls">要监控的UserControl集合</param>
        /// <returns>awaitable task</returns>
        public async Task WaitForControlsLoadedAsync(IEnumerable<ScheduleConstriant> controls)
        {
            var tasks = new List<Task>();

            foreach (var control in controls)
            {
                if (control.IsLoaded)
                {
                    tasks.Add(Task.CompletedTask);
                    continue;
                }

                var tcs = new TaskCompletionSource<bool>();
                // Declared before it is assigned so the lambda can unsubscribe itself on the first
                // Loaded.
                RoutedEventHandler handler = null;
                handler = (sender, e) =>
                {
                    control.Loaded -= handler;
                    tcs.TrySetResult(true);
                };

                control.Loaded += handler;
                tasks.Add(tcs.Task);
            }

            try
            {
                // 整体等待有上限：XAML 异步化后 Loaded 可能晚于候选者选择完成(PJLZ2-466812)，
                // 无界等待会让门闩(Opacity=0)卡死视频区遮罩；超时即无条件放行(主机绝不挂死/无外部协助)。
                await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(2));
            }
            catch (TimeoutException)
            {
                NLogHelper.LogWarn("排期周历重绘等待超时(2s),已按超时路径恢复门闩显示");
            }
        }

        /// <summary>
        /// 下移
        /// </summary>
        private void BottomThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            isUpDownDrag = true;
            _bottomAccum += e.VerticalChange;
            if (Math.Abs(_bottomAccum) < 16) return;

            ScheduleConstriant item = (ScheduleConstriant)sender;
            if (item == null)
            {
                return;
            }
            if (item.RelData.ConstraintIsCheckAllDay)
            {
                return;
            }
            int sign = Math.Sign(_bottomAccum);
            int step = sign * SmallDragUnit;
            int rowSpan = Grid.GetRowSpan(item) + step;
            // A span below SmallDragUnit - 1 = 14 is refused without consuming the accumulated
            // pixels, so further shrinking stays blocked.
            if (rowSpan < SmallDragUnit - 1) return;
            _bottomAccum -= sign * 16;
            // The total minutes moved are kept for BottomThumb_DragDeltaComp, which writes the new
            // end time to the data.
            _bottomStepMinutes += step;
            Grid.SetRowSpan(item, rowSpan);
        }
        /// <summary>
        /// Shared by all controls and reset in the DragCompleted handlers. Only one thumb drag at a
        /// time is tracked.
        /// </summary>
        double _topAccum, _bottomAccum;
        int _topStepMinutes;
        int _bottomStepMinutes;

        /// <summary>
        /// 上移
        /// </summary>
        private void TopThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            isUpDownDrag = true;
            _topAccum += e.VerticalChange;
            if (Math.Abs(_topAccum) < 16) return;

            ScheduleConstriant item = (ScheduleConstriant)sender;
            if (item == null)
            {
                return;
            }
            if (item.RelData.ConstraintIsCheckAllDay)
            {
                return;
            }
            int sign = Math.Sign(_topAccum);
            int step = sign * SmallDragUnit;
            int rowSpan = Grid.GetRowSpan(item) - step;
            if (rowSpan < SmallDragUnit - 1) return;
            int row = Grid.GetRow(item) + step;
            if (row < 0) return;
            _topAccum -= sign * 16;
            _topStepMinutes += step;
            Grid.SetRow(item, row);

            Grid.SetRowSpan(item, rowSpan);
        }

        /// <summary>
        /// Turns the accumulated top-edge minutes into a new start time and persists it. The start
        /// is kept within its own calendar day and at least SmallDragUnit before the end. For
        /// example, start 10:00, end 10:20 and +15 would give 10:15; that is only 5 minutes before
        /// the end, so the start becomes 10:05. The finally resets the drag state even on early
        /// return.
        /// </summary>
        private void TopThumb_DragDeltaComp(object sender, DragCompletedEventArgs e)
        {
            try
            {
                var stepMinutes = _topStepMinutes;
                if (stepMinutes == 0) return;

                var item = (ScheduleConstriant)sender;
                if (item == null || item.RelData.ConstraintIsCheckAllDay) return;

                var data = item.RelData;
                if (data?.ConstraintEndTime == null) return;

                var startTime = ConvertDateTime(data.ConstraintStartTime);
                var endTime = ConvertDateTime(data.ConstraintEndTime);
                startTime = AddMinutesClamped(startTime, stepMinutes);
                if ((endTime - startTime).TotalMinutes < SmallDragUnit)
                {
                    startTime = endTime.AddMinutes(-SmallDragUnit);
                }

                // The stored string is rebuilt from separate date and time text through
                // DateTimeHelper.GetDateTime.
                data.ConstraintStartTime = DateTimeHelper.GetDateTime(startTime.ToString("yyyy-MM-dd"),
                    startTime.ToString("HH:mm:ss"));
                UpdateData(data);
            }
            finally
            {
                isUpDownDrag = false;
                _topAccum = 0;
                _topStepMinutes = 0;
            }
        }

        /// <summary>
        /// Applies the accumulated bottom-edge minutes to the end time and persists it. An end that
        /// would cross midnight is capped at 23:59:59 of its own day. For example, 23:50 + 15 gives
        /// 23:59:59. An end before the start becomes start + 15 minutes.
        /// </summary>
        private void BottomThumb_DragDeltaComp(object sender, DragCompletedEventArgs e)
        {
            try
            {
                var stepMinutes = _bottomStepMinutes;
                if (stepMinutes == 0) return;

                var item = (ScheduleConstriant)sender;
                if (item == null || item.RelData.ConstraintIsCheckAllDay) return;

                var data = item.RelData;
                if (data?.ConstraintStartTime == null) return;

                var startTime = ConvertDateTime(data.ConstraintStartTime);
                var endTime = ConvertDateTime(data.ConstraintEndTime);
                var proposedEnd = endTime.AddMinutes(stepMinutes);
                if (proposedEnd.Date > endTime.Date)
                {
                    proposedEnd = new DateTime(endTime.Year, endTime.Month, endTime.Day, 23, 59, 59);
                }
                if (startTime > proposedEnd)
                {
                    proposedEnd = startTime.AddMinutes(15);
                }

                data.ConstraintEndTime = DateTimeHelper.GetDateTime(proposedEnd.ToString("yyyy-MM-dd"),
                    proposedEnd.ToString("HH:mm:ss"));
                UpdateData(data);
            }
            finally
            {
                isUpDownDrag = false;
                _bottomAccum = 0;
                _bottomStepMinutes = 0;
            }
        }

        /// <summary>
        /// Adds minutes but keeps the result inside the calendar day of the input. For example,
        /// 00:10 minus 30 minutes gives 00:00, and 23:50 plus 30 gives the last tick before
        /// midnight.
        /// </summary>
        public static DateTime AddMinutesClamped(DateTime dateTime, double minutes)
        {
            var proposed = dateTime.AddMinutes(minutes);
            var minTime = dateTime.Date;
            var maxTime = dateTime.Date.AddDays(1).AddTicks(-1);
            if (proposed < minTime) return minTime;
            if (proposed > maxTime) return maxTime;
            return proposed;
        }

        /// <summary>
        /// Truncates toward zero to a multiple of data. For example, 37 with 15 gives 1 * (37 - 7)
        /// = 30, -37 gives -30, and 0 gives 0.
        /// </summary>
        public int RoundToNearestFifteen(int value, int data)
        {
            if (value == 0) return 0;
            int remainder = Math.Abs(value) % data;
            return value / Math.Abs(value) * (Math.Abs(value) - remainder);
        }

        // 2024-06-17T00:08:00Z+08:00
        private static DateTime ConvertDateTime(string dateTimeOffsetString = "2024-06-17T00:08:00Z+08:00")
        {
            var styles = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
            return DateTime.ParseExact(dateTimeOffsetString, "yyyy-MM-dd'T'HH:mm:ss'Z'zzz", CultureInfo.InvariantCulture, styles).ToLocalTime();
        }

        #region 拖放
        public void DragLeave(IDropInfo dropInfo)
        {
            // Leaving the grid hides the previews, stops auto-scroll, and makes the next drop fall
            // back to the raw pointer row.
            ClearPreviewBorders();
        }

        /// <summary>
        /// Hide every drag preview helper and forget the previous frame state.
        /// </summary>
        private void ClearPreviewBorders()
        {
            // Stopping the scroll also clears _lastDragViewportY, so a tick that is already queued
            // stops itself.
            StopDragAutoScroll();
            if (EditGrid != null)
            {
                if (EditGrid.Children.Contains(dragBorder))
                {
                    EditGrid.Children.Remove(dragBorder);
                }

                if (EditGrid.Children.Contains(dragBorderDay))
                {
                    EditGrid.Children.Remove(dragBorderDay);
                }

                foreach (var b in dragPreviewBorders)
                {
                    if (EditGrid.Children.Contains(b))
                    {
                        EditGrid.Children.Remove(b);
                    }
                }
            }

            // _lastPreviewColumns is kept; the next DragOver clears and refills it before use.
            dragPreviewBorders.Clear();
            _lastPreviewRow = -1;
        }

        /// <summary>
        /// Resolve the real schedule item during a GongSolutions drag operation.
        /// Uses DragInfo.SourceItem when it is a constriant, otherwise walks up
        /// the visual tree from DragInfo.VisualSource.
        /// </summary>
        private static ScheduleConstriant ResolveSourceConstraint(IDropInfo dropInfo)
        {
            // Returns null when the drag did not start on a drawn item, for example when an item
            // is dragged in from elsewhere. Drop2Border then only logs.
            if (dropInfo.DragInfo?.SourceItem is ScheduleConstriant constraint)
            {
                return constraint;
            }

            for (DependencyObject current = dropInfo.DragInfo?.VisualSource;
                 current != null;
                 current = VisualTreeHelper.GetParent(current))
            {
                if (current is ScheduleConstriant visualConstraint)
                {
                    return visualConstraint;
                }
            }

            return null;
        }

        /// <summary>
        /// Draws the preview for a drag over the grid. The pointer row is snapped down to a
        /// multiple of SmallDragUnit, and the box keeps the source's own span. For example, a raw
        /// row of 547 with a 60-row source snaps to 540, while a raw row of 1420 snaps to 1410 and
        /// is then pulled back to 1439 - 60 = 1379. Exceptions are logged so the drag goes on.
        /// </summary>
        public void DragOver(IDropInfo dropInfo)
        {
            // Effects is set before anything else, so the drop stays allowed even when the guards
            // below return early.
            dropInfo.Effects = DragDropEffects.Copy;
            try
            {
                if (EditGrid == null || WeekDays == null || WeekDays.Count < 7)
                {
                    return;
                }

                var pos = dropInfo.DropPosition;
                int rawRow = CalculateRowFromPosition(EditGrid, pos);
                int col = CalculateColumnFromPosition(EditGrid, pos);
                // Auto-scroll is updated before the column check, so a drag above or beside the
                // day columns can still scroll.
                UpdateDragAutoScroll(pos);
                // Column 0 gets no preview. rawRow is -1 only when the grid has no row
                // definitions.
                if (col < 1 || rawRow < 0)
                {
                    return;
                }

                // 15 分钟吸附，使 DragOver 预览行与 Drop2Border 最终落点一致。
                int snappedRow = rawRow - (rawRow % SmallDragUnit);
                // 使用原始 RowSpan 的节目拖动预览
                // binding source 是源节目，拖拽过程中它的原始位置尺寸不变。这是让预览框精确复刻节目形态的关键
                var sourceCtrl = ResolveSourceConstraint(dropInfo);
                // 240 rows (four hours) stand in for the source's span when the drag did not start
                // on a drawn item.
                int previewSpan = sourceCtrl != null ? Grid.GetRowSpan(sourceCtrl) : 240;
                if (snappedRow + previewSpan > 1439) snappedRow = 1439 - previewSpan;
                if (snappedRow < 0) snappedRow = 0;

                // ---- 统一绘制经路 ----
                // 单天 / 跨天拖动节目预览
                List<ScheduleConstriant> overlapCons = new List<ScheduleConstriant>();
                string relUuid = sourceCtrl?.RelData?.Uuid;
                if (sourceCtrl?.RelData != null && !string.IsNullOrEmpty(relUuid))
                {
                    // Collects every day segment of the dragged relation.
                    overlapCons.AddRange(Constriants.Where(c => c?.RelData != null && c.RelData.Uuid == relUuid));
                }

                var brush = ResourceDictionaryManager.GetResourceObj("ThemeColor4", (SolidColorBrush)null)
                            ?? Brushes.DodgerBlue;

                // With no segments found, a single box follows the pointer's column.
                if (overlapCons.Count == 0)
                {
                    // 单天 drag：只有一个 preview 矩形，位置跟随鼠标。
                    var spec = new List<(int col, Brush stroke)> { (col, brush) };
                    DrawPreviewBorders(snappedRow, previewSpan, spec);
                    _lastPreviewColumns.Clear();
                    _lastPreviewColumn = col;
                    _lastPreviewRowSpan = previewSpan;
                }
                else
                {
                    // 跨天 drag，按源节目原始日期列分面画预览，避免鼠标落点把预览列搬走。
                    var specs = new List<(int col, Brush stroke)>();
                    var added = new HashSet<int>();
                    foreach (var seg in overlapCons)
                    {
                        int segCol = Grid.GetColumn(seg);
                        if (segCol < 1 || segCol > WeekDays.Count) continue;
                        if (!added.Add(segCol)) continue; // 去重
                        specs.Add((segCol, brush));
                    }

                    DrawPreviewBorders(snappedRow, previewSpan, specs);
                    _lastPreviewColumns.Clear();
                    _lastPreviewColumns.UnionWith(added);
                    _lastPreviewRowSpan = previewSpan;
                }

                // Remembered so Drop2Border places the item exactly at the last previewed row.
                _lastPreviewRow = snappedRow;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("排期拖动预览框绘制失败", ex);
            }
        }

        /// <summary>
        /// 绘制预览 Border
        /// </summary>
        private void DrawPreviewBorders(int snappedRow, int rowSpan, List<(int col, Brush stroke)> specs)
        {
            if (EditGrid is null) return;

            // 把dragBorder / dragBorderDay从Grid移除，等后面需要时再添加
            if (EditGrid.Children.Contains(dragBorder))
            {
                EditGrid.Children.Remove(dragBorder);
            }

            if (EditGrid.Children.Contains(dragBorderDay))
            {
                EditGrid.Children.Remove(dragBorderDay);
            }

            // 把绘制框从grid移除
            foreach (var b in dragPreviewBorders)
            {
                if (EditGrid.Children.Contains(b))
                {
                    EditGrid.Children.Remove(b);
                }
            }

            dragPreviewBorders.Clear();

            // The thickness is reset because the DragOverBorder and DragOverConstriant paths also
            // restyle this shared border.
            dragBorder.BorderThickness = new Thickness(1);
            foreach (var (col, stroke) in specs)
            {
                Border b;
                if (dragPreviewBorders.Count == 0)
                {
                    // 第一个预览框，作为该ScheduleConstriant绘制框的模版，只需要改变宽度和颜色
                    b = dragBorder;
                    dragPreviewBorders.Add(b);
                }
                else
                {
                    b = new Border { BorderThickness = new Thickness(1) };
                    dragPreviewBorders.Add(b);
                }

                b.BorderBrush = stroke;
                Panel.SetZIndex(b, 99);
                // 绝对值设置就好，不需要数学计算
                Grid.SetRow(b, snappedRow);
                Grid.SetRowSpan(b, rowSpan);
                Grid.SetColumn(b, col);
                Grid.SetColumnSpan(b, 1);
                if (!EditGrid.Children.Contains(b))
                {
                    EditGrid.Children.Add(b);
                }
            }
        }

        /// <summary>
        /// Sets the auto-scroll speed from the pointer's position in the viewport. In the top band
        /// the speed is -14 * (1 - Y / 40), so Y = 20 gives -7. In the bottom band of a 600 px
        /// viewport, Y = 590 gives 14 * 30 / 40 = 10.5. The timer is stopped outside the bands and
        /// when the scroll is already at the limit in that direction.
        /// </summary>
        private void UpdateDragAutoScroll(Point positionInGrid)
        {
            if (DragScrollHost is null || EditGrid is null)
            {
                return;
            }

            try
            {
                // The grid-relative drop point is converted into the scroll viewer's coordinates,
                // so the bands are measured against what is visible.
                var viewportY = EditGrid.TranslatePoint(positionInGrid, DragScrollHost).Y;
                var viewportHeight = DragScrollHost.ViewportHeight;
                if (double.IsNaN(viewportY) || viewportHeight <= 0)
                {
                    StopDragAutoScroll();
                    return;
                }

                double speed = 0;
                if (viewportY < DragAutoScrollBandPx)
                {
                    // Clamping Y at 0 gives full speed when the pointer is above the viewport.
                    speed = -DragAutoScrollMaxSpeed * (1 - Math.Max(viewportY, 0) / DragAutoScrollBandPx);
                }
                else if (viewportY > viewportHeight - DragAutoScrollBandPx)
                {
                    speed = DragAutoScrollMaxSpeed *
                            ((viewportY - (viewportHeight - DragAutoScrollBandPx)) / DragAutoScrollBandPx);
                }

                _lastDragViewportY = viewportY;

                if (speed == 0)
                {
                    StopDragAutoScroll();
                    return;
                }

                var maxOffset = Math.Max(0, DragScrollHost.ScrollableHeight);
                if (speed < 0 && DragScrollHost.VerticalOffset <= 0 ||
                    speed > 0 && DragScrollHost.VerticalOffset >= maxOffset)
                {
                    StopDragAutoScroll();
                    return;
                }

                _dragAutoScrollSpeed = speed;
                if (_dragAutoScrollTimer == null)
                {
                    // Ticks every 16 ms, so the speed is applied in pixels per tick.
                    _dragAutoScrollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
                    _dragAutoScrollTimer.Tick += DragAutoScrollTick;
                }

                if (!_dragAutoScrollTimer.IsEnabled)
                {
                    _dragAutoScrollTimer.Start();
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("排期拖动边缘自动滚动失败", ex);
            }
        }

        /// <summary>
        /// Scrolls by the current speed, clamped to [0, ScrollableHeight]. The preview is then
        /// redrawn at the row now under the last pointer position, because DragOver is not raised
        /// while the pointer stays still. Any error is logged and stops the scrolling.
        /// </summary>
        private void DragAutoScrollTick(object sender, EventArgs e)
        {
            if (DragScrollHost is null || !_lastDragViewportY.HasValue)
            {
                StopDragAutoScroll();
                return;
            }

            try
            {
                var maxOffset = Math.Max(0, DragScrollHost.ScrollableHeight);
                if (_dragAutoScrollSpeed < 0 && DragScrollHost.VerticalOffset <= 0 ||
                    _dragAutoScrollSpeed > 0 && DragScrollHost.VerticalOffset >= maxOffset)
                {
                    StopDragAutoScroll();
                    return;
                }

                var nextOffset = DragScrollHost.VerticalOffset + _dragAutoScrollSpeed;
                DragScrollHost.ScrollToVerticalOffset(Math.Max(0, Math.Min(maxOffset, nextOffset)));

                if (EditGrid != null)
                {
                    // Viewport Y plus the new offset gives the Y inside the scrolled grid, on the
                    // assumption that the grid's top sits at the top of the scroll content.
                    var scrollTimeY = _lastDragViewportY.Value + DragScrollHost.VerticalOffset;
                    int scrolledRawRow = CalculateRowFromPosition(EditGrid, new Point(0, scrollTimeY));
                    if (scrolledRawRow >= 0)
                    {
                        RedrawPreviewAtRow(scrolledRawRow);
                    }
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("排期拖动自动滚动帧失败", ex);
                StopDragAutoScroll();
            }
        }

        /// <summary>
        /// Redraws the last preview at a new row, reusing its columns and span. For example, a raw
        /// row of 1433 with span 60 snaps to 1425 and is clamped to 1439 - 60 = 1379.
        /// </summary>
        private void RedrawPreviewAtRow(int rawRow)
        {
            if (EditGrid is null || WeekDays == null || WeekDays.Count < 7)
            {
                return;
            }

            var snappedRow = rawRow - (rawRow % SmallDragUnit);
            snappedRow = Math.Max(0, Math.Min(snappedRow, Math.Max(0, 1439 - _lastPreviewRowSpan)));

            var brush = ResourceDictionaryManager.GetResourceObj("ThemeColor4", (SolidColorBrush)null)
                        ?? Brushes.DodgerBlue;
            var specs = new List<(int col, Brush stroke)>();
            if (_lastPreviewColumns.Count == 0)
            {
                specs.Add((_lastPreviewColumn, brush));
            }
            else
            {
                foreach (var column in _lastPreviewColumns)
                {
                    specs.Add((column, brush));
                }
            }

            DrawPreviewBorders(snappedRow, _lastPreviewRowSpan, specs);
            _lastPreviewRow = snappedRow;
        }

        private void StopDragAutoScroll()
        {
            if (_dragAutoScrollTimer != null && _dragAutoScrollTimer.IsEnabled)
            {
                _dragAutoScrollTimer.Stop();
            }

            _dragAutoScrollSpeed = 0;
            _lastDragViewportY = null;
        }

        /// <summary>
        /// Shows a four-hour (240-row) box centred on the target's minute row, clamped to rows 0 to
        /// 1200. When the target day is today and both the target minute and the current time are
        /// under 240 minutes before 23:59:59, the box shrinks to the minutes left today, rounded
        /// down to 15 and anchored at the bottom. For example, at 22:37 about 82 minutes remain, so
        /// the box gets span 75 at row 1365.
        /// </summary>
        public void DragOverBorder(IDropInfo dropInfo)
        {
            dropInfo.Effects = DragDropEffects.Copy;

            dragBorder.BorderThickness = new Thickness(1);
            dragBorder.BorderBrush = (SolidColorBrush)ResourceDictionaryManager.GetResourceObj("DefaultBlue", (SolidColorBrush)null);

            int col = Grid.GetColumn(dropInfo.VisualTarget);
            int row = Grid.GetRow(dropInfo.VisualTarget);
            int originRow = row;
            // Moving up 120 rows centres the 240-row box on the target row.
            row -= 120;

            if (row < 0)
            {
                row = 0;
            }

            if (row + 240 > 1440)
            {
                row = 1200;
            }

            Grid.SetRow(dragBorder, row);
            Grid.SetRowSpan(dragBorder, 240);
            Grid.SetColumnSpan(dragBorder, 1);
            Grid.SetColumn(dragBorder, col);

            if (WeekDays[col - 1].Date == DateTime.Now.Date)
            {
                var now = DateTime.Now;
                var oneDayEndTime = new DateTime(now.Year, now.Month, now.Day, 23, 59, 59);

                var date = WeekDays[col - 1];

                var span = date.AddMinutes(originRow);

                var test = oneDayEndTime - span;
                // Whole minutes left until 23:59:59 today, truncated.
                var dragMidPointMinutes = (int)(oneDayEndTime - now).TotalMinutes;
                if (test.TotalMinutes > 0 && test.TotalMinutes < 240 &&
                    dragMidPointMinutes > 0 && dragMidPointMinutes < 240)
                {
                    dragMidPointMinutes -= dragMidPointMinutes % SmallDragUnit;
                    Grid.SetRow(dragBorder, 1440 - dragMidPointMinutes);
                    Grid.SetRowSpan(dragBorder, dragMidPointMinutes);
                }
            }

            if(EditGrid != null && !EditGrid.Children.Contains(dragBorder))
                EditGrid.Children.Add(dragBorder);

            // CheckCanDrag takes the minute row second and the day column third, matching what it
            // indexes.
            CheckCanDrag(dropInfo, row, col);
        }

        /// <summary>
        /// row is read as the 1-based day column and originCol as the minute of the day. Returns
        /// true only for today, when both the target minute and the current time lie strictly under
        /// 240 minutes before 23:59:59. For example, at 21:00 a target minute of 1320 (22:00) gives
        /// about 120 and 180 minutes, so the result is true.
        /// </summary>
        public bool IsTodayFourHour(int row, int originCol)
        {
            if (WeekDays[row - 1].Date == DateTime.Now.Date)
            {
                var now = DateTime.Now;
                var oneDayEndTime = new DateTime(now.Year, now.Month, now.Day, 23, 59, 59);

                var date = WeekDays[row - 1];

                var span = date.AddMinutes(originCol);

                var test = oneDayEndTime - span;

                var test2 = oneDayEndTime - now;

                if (test.TotalMinutes > 0 && test.TotalMinutes < 240 && test2.TotalMinutes > 0 && test2.TotalMinutes < 240)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Shows a whole-day box starting at column 0 and spanning 1440 columns on the target's
        /// row. In this layout a row is a day and columns are minutes, so CheckCanDrag gets minute
        /// 0 and the target row as the day.
        /// </summary>
        public void DragOverHeader(IDropInfo dropInfo)
        {
            dropInfo.Effects = DragDropEffects.Copy;

            dragBorderDay.BorderThickness = new Thickness(1);
            dragBorderDay.BorderBrush = (SolidColorBrush)ResourceDictionaryManager.GetResourceObj("DefaultBlue", (SolidColorBrush)null);

            int col = 0;
            int row = Grid.GetRow(dropInfo.VisualTarget);

            Grid.SetColumn(dragBorderDay, col);
            Grid.SetColumnSpan(dragBorderDay, 1440);
            Grid.SetRow(dragBorderDay, row);
            if (EditGrid != null && !EditGrid.Children.Contains(dragBorderDay))
                EditGrid.Children.Add(dragBorderDay);

            CheckCanDrag(dropInfo, col, row);
        }

        /// <summary>
        /// 目标拖动颜色
        /// 只检测“|”形拖动
        /// </summary>
        private void CheckCanDrag(IDropInfo dropInfo, int col, int row)
        {
            // wpf当拖动至grid外，还会被识别，此时row会大于WeekDays.Count
            if (row > WeekDays.Count)
            {
                return;
            }
            // 检查时间非法
            if (WeekDays[row - 1].AddMinutes(col) < DateTime.Now)
            {
                dragBorder.BorderBrush = Brushes.Red;
                dragBorderDay.BorderBrush = Brushes.Red;
                dropInfo.Effects = DragDropEffects.None;
            }

            // 优化今天临近时间检测
            if (IsTodayFourHour(row, col))
            {
                dragBorder.BorderBrush = (SolidColorBrush)ResourceDictionaryManager.GetResourceObj("DefaultBlue", (SolidColorBrush)null);
                dragBorderDay.BorderBrush = (SolidColorBrush)ResourceDictionaryManager.GetResourceObj("DefaultBlue", (SolidColorBrush)null);
                dropInfo.Effects = DragDropEffects.Copy;
            }



            // col is passed as the minute row, so only items starting on that exact minute take
            // part in the overlap test.
            if (Are3ControlsOverlapping(dragBorder, col))
            {
                // The overlap checks run last, so they refuse the drop even when the time is
                // allowed. They look at the items starting on the box's minute row.
                dragBorder.BorderBrush = Brushes.Red;
                dropInfo.Effects = DragDropEffects.None;
            }

            if (Are3ControlsOverlapping(dragBorderDay, col))
            {
                dragBorderDay.BorderBrush = Brushes.Red;
                dropInfo.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Shows a four-hour box from the target's own row in the target's column. Unlike
        /// DragOverBorder it is neither centred nor clamped.
        /// </summary>
        public void DragOverConstriant(IDropInfo dropInfo)
        {
            dropInfo.Effects = DragDropEffects.Copy;

            dragBorder.BorderThickness = new Thickness(1);
            dragBorder.BorderBrush = (SolidColorBrush)ResourceDictionaryManager.GetResourceObj("DefaultBlue", (SolidColorBrush)null);

            int col = Grid.GetColumn(dropInfo.VisualTarget);
            int row = Grid.GetRow(dropInfo.VisualTarget);

            Grid.SetColumn(dragBorder, col);
            Grid.SetRowSpan(dragBorder, 240);
            Grid.SetRow(dragBorder, row);
            if (EditGrid != null && !EditGrid.Children.Contains(dragBorder))
                EditGrid.Children.Add(dragBorder);

            CheckCanDrag(dropInfo, row, col);
        }

        /// <summary>
        /// Moves or reorders the dragged item and recomputes the schedule size. The finally removes
        /// the previews and resets _lastPreviewRow, so the next drag starts fresh.
        /// </summary>
        public void Drop(IDropInfo dropInfo)
        {
            if (EditGrid is null)
            {
                return;
            }

            try
            {
                // 拖动: 时间轴节目拖动
                Drop2Border(dropInfo);

                // 排期总容量
                SetSize();
            }
            finally
            {
                // 清理绘制Border
                ClearPreviewBorders();
            }
        }

        /// <summary>
        /// Walks the row heights until their running total passes the point's Y. For example, with
        /// 2 px rows Y = 5 returns row 2. Points below the grid get the last row, and a grid
        /// without rows gives -1. Rows must be laid out, since ActualHeight is used.
        /// </summary>
        private int CalculateRowFromPosition(Grid grid, Point position)
        {
            double yOffset = 0;
            for (int i = 0; i < grid.RowDefinitions.Count; i++)
            {
                yOffset += grid.RowDefinitions[i].ActualHeight;
                if (position.Y < yOffset)
                {
                    return i;
                }
            }
            return grid.RowDefinitions.Count - 1; // 默认最后一行
        }

        /// <summary>
        /// Same walk over column widths. Points right of the grid get the last column.
        /// </summary>
        private int CalculateColumnFromPosition(Grid grid, Point position)
        {
            double xOffset = 0;
            for (int i = 0; i < grid.ColumnDefinitions.Count; i++)
            {
                xOffset += grid.ColumnDefinitions[i].ActualWidth;
                if (position.X < xOffset)
                {
                    return i;
                }
            }
            return grid.ColumnDefinitions.Count - 1; // 默认最后一列
        }

        /// <summary>
        /// 设置排期总大小
        /// </summary>
        private void SetSize()
        {
            if (Schedule == null)
            {
                return;
            }
            long size = 0;
            try
            {
                foreach (var playlist in Schedule.RelationList.Where(item => item.PlayListModel != null))
                {
                    size += long.Parse(playlist.PlayListModel.OwnFileSize);
                }

                Schedule.FileSize = size;

                // 发送容量更新 消息
                NormalSingleton<ScheduleListService>.Instance.UpdateScheduleData(Schedule);
                ScheduleConst.ScheduleDataChanged?.Invoke(Schedule);
            }
            catch (Exception e)
            {
                NLogHelper.LogError("解析节目文件大小失败", e);
            }
        }

        /// <summary>
        /// Applies a drop of a drawn item. Only its row changes; its column stays, and the
        /// horizontal direction of the drop only picks its place in its overlap group. The group's
        /// order is written as MarginIndex and ConstraintPriority, and the new start and end times
        /// are persisted. Every column's overlap layout is then rebuilt.
        /// </summary>
        public void Drop2Border(IDropInfo dropInfo)
        {
            if (WeekDays == null || WeekDays.Count < 7)
            {
                return;
            }
            var sourceCtrl = ResolveSourceConstraint(dropInfo);
            if (sourceCtrl == null)
            {
                NLogHelper.LogInfo("排期拖动节目解析失败！");
                return;
            }

            if (Schedule == null)
            {
                return;
            }

            // ---- 原始放置坐标（未吸附）----
            // drop 期间 DragOver 不会执行，仅靠最后一次 DragOver 预览吸附不会命中 drop 落点，因此 Drop 中仍需吸附。
            var pos = dropInfo.DropPosition;
            int rawRow = CalculateRowFromPosition(EditGrid, pos);
            int col = CalculateColumnFromPosition(EditGrid, pos);
            int sourceRowSpan = Grid.GetRowSpan(sourceCtrl);
            // 吸附，保证drop时显示的时间与预览框一致
            int snappedRow = _lastPreviewRow >= 0 ? _lastPreviewRow : (rawRow - (rawRow % SmallDragUnit));
            // snappedRow prefers the row the last preview showed, so the item lands exactly where
            // the box was drawn. ClearPreviewBorders resets that row to -1 after every drop or
            // leave, and then the raw pointer row is snapped down to a multiple of SmallDragUnit
            // instead. The clamps keep the item inside the day: with a span of 240, any start past
            // 1199 is pulled back to 1199, and a whole-day span of 1440 starts at row 0.
            if (snappedRow + sourceRowSpan > 1439) snappedRow = 1439 - sourceRowSpan;
            if (snappedRow < 0) snappedRow = 0;
            // All-day items keep their row; only their place in the group can change.
            if (!sourceCtrl.RelData.ConstraintIsCheckAllDay)
            {
                // 时间轴拖动
                Grid.SetRow(sourceCtrl, snappedRow);
            }
            // 拖拽开始时间
            var dragStartTime = ConvertDateTime(sourceCtrl.RelData.ConstraintStartTime);
            // Sets the start to snappedRow minutes past midnight on its original date. For
            // example, a start at 09:20 with snappedRow 600 gets +40 minutes and becomes 10:00.
            dragStartTime = dragStartTime.AddMinutes(snappedRow - (dragStartTime.Minute + dragStartTime.Hour * 60));

            int sourceColumn = Grid.GetColumn(sourceCtrl);

            // All controls in the source's column, including the source itself.
            var constraints = GetOverlopCons(sourceColumn);
            if (constraints == null || constraints.Count == 0)
            {
                return;
            }
            // The source's overlap group without the source. It is empty when the source overlaps
            // nothing.
            var group = FindGroupContainingTarget(constraints, sourceCtrl);
            // Dropped in a column to the right: the source goes to the end of its group.
            if (sourceColumn < col)
            {
                // 向右拖动
                // 假设位置有：10 11 12 13 14 15 16       
                // 重叠组目前仅有 13 16 但是 13拖动到 16右侧了
                // 若不把 13 放到排序首位 将会变成 11 12 13 14 15 16
                // 错误的原因是 MarginIndex 可以类比于倒数序号 
                // 放到最后会变成 10 11 12 14 15 16 13

                sourceCtrl.ConstriantParm.MarginIndex = 99; // 进行越界赋值 足够大，让其能排至最后位置
                sourceCtrl.RelData.MarginIndex = 99;
                group.Sort((a, b) =>
                {
                    int dif = a.ConstriantParm.MarginIndex.CompareTo(b.ConstriantParm.MarginIndex);
                    if (dif == 0)
                    {
                        return Grid.GetRow(a).CompareTo(Grid.GetRow(b));
                    }
                    return dif;
                });
                group.Insert(group.Count, sourceCtrl);  // 将 13 放回末位

            }
            else if (sourceColumn > col)
            {
                // 向左拖动
                // 12 13 14 15 16 13拖动到10左侧了
                // 会变成 11 12 13 10 14 15 16
                // 若使用 group.Count - 1 会变成 11 12 13 14 10 15 16
                // 错误的原因也是 MarginIndex 可以类比于倒数序号
                // 因此第一位也应该是现在最大的倒数序号0序号
                // 该居左时的倒数序号0一定应该为 14，或者比最小大1的数，11也会变为 12 13 14 10 15 16 11
                sourceCtrl.ConstriantParm.MarginIndex = -1; // 进行负数越界赋值 足够小，让其能排至最开始位置
                sourceCtrl.RelData.MarginIndex = -1;
                group.Sort((a, b) =>
                {
                    int dif = a.ConstriantParm.MarginIndex.CompareTo(b.ConstriantParm.MarginIndex);
                    if (dif == 0)
                    {
                        // 同样序号的，进行判断，确保排序不会错乱
                        return Grid.GetRow(a).CompareTo(Grid.GetRow(b));
                    }
                    return dif;
                });
                group.Insert(0, sourceCtrl);  // 将 13 放回首位
            }
            else
            {
                // 同列时按当前 MarginIndex 排序 后面 loop 重新赋值
                group.Sort((a, b) =>
                {
                    int dif = a.ConstriantParm.MarginIndex.CompareTo(b.ConstriantParm.MarginIndex);
                    if (dif == 0)
                    {
                        // 同样序号的，进行判断，确保排序不会错乱
                        return Grid.GetRow(a).CompareTo(Grid.GetRow(b));
                    }
                    return dif;
                });

                if (group.Count > 0)
                {
                    for (int i = 0; i < group.Count; i++)
                    {
                        group[i].ConstriantParm.MarginIndex = i;
                        group[i].RelData.MarginIndex = i;
                    }

                    // Slot width per member. For example, ColumnWidth 120 with OverlapCount 3 (the
                    // source included) gives 60.
                    var SingleDayMargin = group[0].RelData.ColumnWidth / (group[0].ConstriantParm.OverlapCount - 1);

                    // 遍历部分元素，检查元素是否完整在 X 范围内
                    for (int i = 0; i < group.Count - 1; i++)
                    {
                        // Reference X of a member: the middle of its slot, plus the width of the
                        // preceding day columns and a fixed 50 px.
                        var currentElementX = group[i].ConstriantParm.MarginIndex * SingleDayMargin + SingleDayMargin / 2 + (col - 1) * group[i].RelData.ColumnWidth + 50;
                        var nextElementX = group[i + 1].ConstriantParm.MarginIndex * SingleDayMargin + SingleDayMargin / 2 + (col - 1) * group[i + 1].RelData.ColumnWidth + 50;

                        if (pos.X >= currentElementX && pos.X < nextElementX)
                        {
                            group.Insert(i + 1, sourceCtrl);  // 将 13 放到目标位置
                            break;
                        }
                    }

                    // 判断最左侧元素
                    var firstElementX = group[0].ConstriantParm.MarginIndex * SingleDayMargin + SingleDayMargin / 2 + (col - 1) * group[0].RelData.ColumnWidth + 50;
                    var lastElementX = group.Last().ConstriantParm.MarginIndex * SingleDayMargin + SingleDayMargin / 2 + (col - 1) * group.Last().RelData.ColumnWidth + 50;

                    if (pos.X < firstElementX)
                    {
                        group.Insert(0, sourceCtrl);
                    }

                    // 判断最右侧元素
                    if (pos.X > lastElementX)
                    {
                        group.Insert(group.Count, sourceCtrl);  // 将 13 放回末位
                    }
                }
            }
            // 统一写回重叠组的 MarginIndex
            for (int i = 0; i < group.Count; i++)
            {
                group[i].ConstriantParm.MarginIndex = i;
                group[i].RelData.MarginIndex = i;
                group[i].RelData.ConstraintPriority = i;
                UpdateData(group[i].RelData); 
            }

            // 写 ConstraintStartTime/EndTime 并 UpdateData，让节目在数据层真正持久化。
            var relData = sourceCtrl.RelData;
            if (relData?.ConstraintEndTime == null)
            {
                return;
            }

            var endTime = ConvertDateTime(relData.ConstraintEndTime);

            // Repeating the shift adds nothing, as dragStartTime already sits at snappedRow
            // minutes.
            dragStartTime = dragStartTime.AddMinutes(snappedRow - (dragStartTime.Minute + dragStartTime.Hour * 60));
            // End = the end's own date at snappedRow plus the item's span in minutes. For example,
            // a 60-minute item dropped at row 600 ends at 11:00.
            endTime = endTime.AddMinutes(snappedRow - (endTime.Minute + endTime.Hour * 60) + sourceRowSpan);

            // IsDrag is raised around the two time writes and lowered right after them.
            relData.IsDrag = true;
            relData.ConstraintStartTime = DateTimeHelper.GetDateTime(dragStartTime.ToString("yyyy-MM-dd"),
                dragStartTime.ToString("HH:mm:ss"));
            relData.ConstraintEndTime = DateTimeHelper.GetDateTime(endTime.ToString("yyyy-MM-dd"),
                endTime.ToString("HH:mm:ss"));
            relData.IsDrag = false;
            // 刷新各列的重叠分析，保证成群
            ControlOverlapOperate(sourceColumn, sourceCtrl);
            for (int i = 1; i <= 7; i++)
            {
                isEditing = true;
                ControlOverlapOperate(i, sourceCtrl);
                isEditing = false;
            }

            // 保证所有项同步更新
            foreach (var item in Constriants)
            {
                UpdateData(item.RelData);
            }
        }

        /// <summary>
        /// Creates a whole-day relation for a playlist dropped on a day header. The target's row
        /// gives the day and minute 0 the start. The relation is saved and drawn with a 1440-row
        /// span in SingleDay mode, which lays out all columns.
        /// </summary>
        public void Drop2BorderDay(IDropInfo dropInfo)
        {
            if (WeekDays == null || WeekDays.Count < 7)
            {
                return;
            }
            PlayListData data = (PlayListData)dropInfo.DragInfo.SourceItem;
            if (data == null)
            {
                NLogHelper.LogInfo("排期拖入节目解析失败！");
                return;
            }

            if (Schedule == null)
                return;

            int col = 0;
            int row = Grid.GetRow(dropInfo.VisualTarget);

            Schedule2Playlist relData = SaveSPRelationOneDay(data, col, row);
            relData.PlayListModel = data;
            // BuildSchedulingItem takes the column first, so the day index from the header row
            // becomes the grid column and minute 0 becomes the row.
            BuildSchedulingItem(relData, row, col, 1440, false, -1, DragTypeEnum.SingleDay);
        }

        /// <summary>
        /// Resolves the dragged control and reads its column, but changes nothing.
        /// </summary>
        public void Drop2Constriant(IDropInfo dropInfo)
        {
            ScheduleConstriant sourceCtrl = (ScheduleConstriant)dropInfo.DragInfo.SourceItem;
            if (sourceCtrl == null)
            {
                NLogHelper.LogInfo("排期拖入节目解析失败！");
                return;
            }
            int col = Grid.GetColumn(sourceCtrl);
        }

        /// <summary>
        /// Once a control has been laid out, its column is regrouped and the results are saved.
        /// </summary>
        private void Constriant_Loaded(object sender, RoutedEventArgs e)
        {
            ScheduleConstriant item = sender as ScheduleConstriant;
            if (Constriants.Count == 0)
                return;
            item = sender as ScheduleConstriant;
            if (item == null)
                return;
            ControlOverlapOperate(Grid.GetColumn(item));
        }
        #endregion

        #region 多控件重叠位置判断
        /// <summary>
        /// row is compared with each item's start row. Items starting there that horizontally
        /// overlap con are collected, and the result is true only when at least two of them also
        /// overlap each other.
        /// </summary>
        public bool Are3ControlsOverlapping(Border con, int row)
        {
            List<ScheduleConstriant> cons = Constriants.FindAll(r => Grid.GetRow(r) == row).ToList();
            if (cons == null || cons.Count == 0)
            {
                return false;
            }

            List<ScheduleConstriant> overlapCons = new List<ScheduleConstriant>();
            foreach (var item in cons)
            {
                if (!item.Equals(con))
                {
                    if (AreBorderAndUserControlOverlapping(con, item))
                    {
                        overlapCons.Add(item);
                    }
                }
            }

            bool isOverlap = CheckHorizontalOverlap(overlapCons);
            return isOverlap;
        }

        /// <summary>
        /// Tests every pair; fewer than two controls always gives false.
        /// </summary>
        public static bool CheckHorizontalOverlap(List<ScheduleConstriant> userControls)
        {
            for (int i = 0; i < userControls.Count; i++)
            {
                UserControl uc1 = userControls[i];
                for (int j = i + 1; j < userControls.Count; j++)
                {
                    UserControl uc2 = userControls[j];
                    if (AreUserControlsOverlapping(uc1, uc2))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Regroups and renumbers one column without saving anything.
        /// </summary>
        public void ControlOverlapOperate(int col, ScheduleConstriant scheduleConstriant)
        {
            List<ScheduleConstriant> overlappingConstriants = GetOverlopCons(col);
            if (overlappingConstriants == null || overlappingConstriants.Count == 0)
            {
                return;
            }
            // 判断重叠序号
            ProcessOverlappingObjects(overlappingConstriants);
        }

        /// <summary>
        /// Regroups one column and saves every control in it. Returns false when the column has no
        /// controls.
        /// </summary>
        public bool ControlOverlapOperate(int col)
        {
            List<ScheduleConstriant> overlappingConstriants = GetOverlopCons(col);
            if (overlappingConstriants == null || overlappingConstriants.Count == 0)
            {
                return false;
            }
            // 判断重叠序号
            ProcessOverlappingObjects(overlappingConstriants);
            foreach (var c in overlappingConstriants)
            {
                UpdateData(c.RelData);
            }

            return true;
        }

        /// <summary>
        /// Sorts each overlap group by ConstraintPriority while editing, and by MarginIndex
        /// otherwise, with ties broken by start row. SetMarginIndex then renumbers it.
        /// </summary>
        public void ProcessOverlappingObjects(List<ScheduleConstriant> objects)
        {
            var overlappingGroups = FindOverlapControls(objects);
            foreach (var group in overlappingGroups)
            {
                group.Sort((a, b) =>
                {
                    if (isEditing)
                    {
                        int diff = a.RelData.ConstraintPriority.CompareTo(b.RelData.ConstraintPriority);
                        if (diff == 0)
                        {
                            // 同样序号的，进行判断，确保排序不会错乱
                            return Grid.GetRow(a).CompareTo(Grid.GetRow(b));
                        }
                        return diff;
                    }

                    int dif = a.ConstriantParm.MarginIndex.CompareTo(b.ConstriantParm.MarginIndex);
                    if (dif == 0)
                    {
                        // 同样序号的，进行判断，确保排序不会错乱
                        return Grid.GetRow(a).CompareTo(Grid.GetRow(b));
                    }

                    return dif;
                });
                SetMarginIndex(group);
            }
        }

        /// <summary>
        /// Union-find over every pair that IntersectsWith reports. Groups are connected sets, so A
        /// overlapping B and B overlapping C puts A and C together even when they do not touch.
        /// Items that overlap nothing form their own one-item group.
        /// </summary>
        private static List<List<ScheduleConstriant>> FindOverlapControls(List<ScheduleConstriant> objects)
        {
            int n = objects.Count;
            int[] parent = new int[n];
            for (int i = 0; i < n; i++)
            {
                parent[i] = i;
            }

            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    if (objects[i].IntersectsWith(objects[j]))
                    {
                        Union(parent, i, j);
                    }
                }
            }

            var groups = new Dictionary<int, List<ScheduleConstriant>>();
            for (int i = 0; i < n; i++)
            {
                int root = Find(parent, i);
                if (!groups.ContainsKey(root))
                {
                    groups[root] = new List<ScheduleConstriant>();
                }
                groups[root].Add(objects[i]);
            }

            return groups.Values.ToList();
        }

        /// <summary>
        /// While editing, members simply get positions 0..n-1. Otherwise each member's position
        /// becomes its ConstraintPriority, and a MarginIndex equal to the previous one is bumped to
        /// previous + 1. For example, 0, 1, 1, 3 becomes 0, 1, 2, 3. If any value then reaches n or
        /// more, as in 0, 2, 3 for three items, the group is renumbered 0..n-1; that renumbering
        /// touches ConstriantParm only, not RelData.
        /// </summary>
        private void SetMarginIndex(List<ScheduleConstriant> group)
        {
            if (isEditing)
            {
                for (int i = 0; i < group.Count; i++)
                {
                    group[i].ConstriantParm.OverlapCount = group.Count;
                    if (group.Count == 1)
                    {
                        group[i].ConstriantParm.MarginIndex = 0;
                        group[i].RelData.MarginIndex = 0;
                    }
                    else
                    {
                        group[i].ConstriantParm.MarginIndex = i;
                        group[i].RelData.MarginIndex = i;
                    }

                }
                return;
            }

            for (int i = 0; i < group.Count; i++)
            {
                group[i].RelData.ConstraintPriority = i;
                group[i].ConstriantParm.OverlapCount = group.Count;
                // 只有一个，排序序号必定为0
                if (group.Count == 1)
                {
                    group[i].ConstriantParm.MarginIndex = 0;
                    group[i].RelData.MarginIndex = 0;
                }

                // 避免多个时间轴数据MarginIndex出现相同情况
                // 例如 MarinIndex 0 1 2 3，
                // 中间4个人存在时，3不能排到第4，否则会导致存在两个3，此时会出现bug
                // 第一个人删除时，这四个人会从上到下 为 1 3 3 1
                // 此时1和1印证了相同数字bug
                // 设置方案，中间4个人存在时，4本应该排到4，此时变为3就可以
                // 但需要挨个检测 前后，把3也变为2
                if (i > 0 && group[i].ConstriantParm.MarginIndex == group[i - 1].ConstriantParm.MarginIndex)
                {
                    group[i].ConstriantParm.MarginIndex = group[i - 1].ConstriantParm.MarginIndex + 1;
                    group[i].RelData.MarginIndex = group[i].ConstriantParm.MarginIndex;
                }
            }

            // 同次排序中出现大于末尾时，统一排序会避免提前错乱问题
            if (group.Max(r => r.ConstriantParm.MarginIndex) >= group.Count)
            {
                for (int i = 0; i < group.Count; i++)
                {
                    group[i].ConstriantParm.MarginIndex = i;
                }
            }
        }

        /// <summary>
        /// Groups the column of sch the same way as FindOverlapControls. Returns 0 when sch
        /// overlaps nothing, and otherwise the highest MarginIndex in its group plus one, its own
        /// value included. For example, a group with values 0, 1 and 0 gives 2.
        /// </summary>
        public int GetNextMarginIndex(ScheduleConstriant sch)
        {
            List<ScheduleConstriant> overlappingConstriants = GetOverlopCons(Grid.GetColumn(sch));
            if (overlappingConstriants == null || overlappingConstriants.Count == 0)
            {
                return 0;
            }

            int n = overlappingConstriants.Count;
            int[] parent = new int[n];
            for (int i = 0; i < n; i++)
            {
                parent[i] = i;
            }

            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    if (overlappingConstriants[i].IntersectsWith(overlappingConstriants[j]))
                    {
                        Union(parent, i, j);
                    }
                }
            }

            var groups = new Dictionary<int, List<ScheduleConstriant>>();
            for (int i = 0; i < n; i++)
            {
                int root = Find(parent, i);
                if (!groups.ContainsKey(root))
                {
                    groups[root] = new List<ScheduleConstriant>();
                }
                groups[root].Add(overlappingConstriants[i]);
            }

            foreach (var group in groups.Values)
            {
                var target = group.Exists(r => r == sch);
                if (target)
                {
                    if (group.Count == 1)
                    {
                        return 0;
                    }
                    return group.Max(r => r.ConstriantParm.MarginIndex) + 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Finds the root and compresses the path on the way back up.
        /// </summary>
        private static int Find(int[] parent, int x)
        {
            if (parent[x] != x)
            {
                parent[x] = Find(parent, parent[x]);
            }
            return parent[x];
        }

        /// <summary>
        /// Joins two sets by hanging the second root under the first.
        /// </summary>
        private static void Union(int[] parent, int x, int y)
        {
            int rootX = Find(parent, x);
            int rootY = Find(parent, y);
            if (rootX != rootY)
            {
                parent[rootY] = rootX;
            }
        }

        /// <summary>
        /// Every control in the given grid column.
        /// </summary>
        private List<ScheduleConstriant> GetOverlopCons(int col)
        {
            return Constriants.FindAll(r => Grid.GetColumn(r) == col).ToList();
        }

        /// <summary>
        /// 获取包含目标元素的重叠组
        /// </summary>
        /// <param name="objects">要分析的矩形集合</param>
        /// <param name="target">目标元素</param>
        /// <returns>包含目标元素的重叠组（不含目标元素本身），如果目标元素不在任何重叠组中则返回仅包含目标元素的集合</returns>
        public static List<ScheduleConstriant> FindGroupContainingTarget(List<ScheduleConstriant> objects, ScheduleConstriant target)
        {
            // 找到所有重叠组
            List<List<ScheduleConstriant>> allGroups = FindOverlapControls(objects);
            // 查找包含目标元素的组
            foreach (var group in allGroups)
            {
                if (group.Contains(target))
                {
                    foreach (var item in group)
                    {
                        item.ConstriantParm.OverlapCount = group.Count;
                    }
                    group.Remove(target);
                    return group;
                }
            }

            // 如果目标元素不在任何重叠组中，则返回孤立元素集合（仅包含目标元素）
            return new List<ScheduleConstriant> { target };
        }

        /// <summary>
        /// 同列判断
        /// </summary>
        /// <param name="uc1"></param>
        /// <param name="uc2"></param>
        /// <returns></returns>
        private static bool AreUserControlsOverlapping(UserControl uc1, UserControl uc2)
        {
            // 在同列中，uc1 一定是从左到右依次累加
            var parentOfUc = uc1.Parent as FrameworkElement;
            if (parentOfUc == null)
            {
                return false;
            }

            Point locationUc1 = uc1.TranslatePoint(new Point(0, 0), parentOfUc);
            Point locationUc2 = uc2.TranslatePoint(new Point(0, 0), parentOfUc);

            decimal heightofUc1 = (decimal)uc1.ActualWidth; // 1   转换为 decimal
            decimal heightofUc2 = (decimal)uc2.ActualWidth; // 1.2 转换为 decimal
            decimal uc1TopY = (decimal)locationUc1.X;
            decimal uc1BottomY = uc1TopY + heightofUc1;
            decimal uc2TopY = (decimal)locationUc2.X;
            decimal uc2BottomY = uc2TopY + heightofUc2;

            // 设置允许的误差范围，此处为 0.1
            decimal tolerance = 0.1m;

            // 第一条判断：
            // uc1的底部（有误差）等于 uc2的顶部 或 uc1的底部 大于 uc2的顶部
            bool isUc1BottomAroundUc2Top = Math.Abs(uc1TopY - uc2BottomY) <= tolerance || uc1TopY < uc2BottomY;

            // 第二条判断：
            // uc2的底部（有误差）等于 uc1的顶部 或 uc2的底部 大于 uc1的顶部
            bool isUc2BottomAroundUc1Top = Math.Abs(uc2TopY - uc1BottomY) <= tolerance || uc2TopY < uc1BottomY;

            // 两条都成立才判定为重叠
            return isUc1BottomAroundUc2Top && isUc2BottomAroundUc1Top;
        }

        /// <summary>
        /// Compares horizontal extents of the border and the control, each in its own parent's
        /// coordinates. Edges that only touch do not count. Returns false when the border has no
        /// FrameworkElement parent.
        /// </summary>
        private static bool AreBorderAndUserControlOverlapping(Border border, UserControl uc)
        {
            // 获取 Border 的父元素（假设作为参考坐标系）
            var parentOfElement = border.Parent as FrameworkElement; // 假设 Border 在 Grid 中
            if (parentOfElement == null)
            {
                return false;
            }

            // 获取两个控件在父元素中的位置
            Point locationBorder = border.TranslatePoint(new Point(0, 0), parentOfElement);

            parentOfElement = uc.Parent as FrameworkElement;
            Point locationUc = uc.TranslatePoint(new Point(0, 0), parentOfElement);

            // 获取 Border 和 UserControl 的宽度和高度
            double borderHeight = border.ActualWidth;
            double ucHeight = uc.ActualWidth;

            // 计算 Border 和 UserControl 的上下边界（单位为double）
            double borderTopY = locationBorder.X;

            double ucMarginTopY = locationUc.X;

            // ----  判断逻辑 ----
            if (borderTopY < ucMarginTopY + ucHeight && ucMarginTopY < borderTopY + borderHeight) // 只要有重叠 就判定为“重叠”
            {
                // 现在为同列不用判断col，只判断同列查找
                return true;
            }
            return false;
        }

        /// <summary>
        /// 仅供测试
        /// </summary>
        /// <param name="uc1"></param>
        /// <param name="uc2"></param>
        /// <returns></returns>
        public static bool CheckOverlap(UserControl uc1, UserControl uc2)
        {

            // 检查是否存在重叠
            Point locationUc1 = uc1.TranslatePoint(new Point(0, 0), uc1.Parent as FrameworkElement);
            Point locationUc2 = uc2.TranslatePoint(new Point(0, 0), uc2.Parent as FrameworkElement);

            var element1UnitControl = new System.Windows.Rect(locationUc1.X, locationUc1.Y, uc1.ActualWidth, uc1.ActualHeight);
            var element2UnitControl = new System.Windows.Rect(locationUc2.X, locationUc2.Y, uc2.ActualWidth, uc2.ActualHeight);
            return element1UnitControl.IntersectsWith(element2UnitControl);
        }
        #endregion

        /// <summary>
        /// Fills the six full and six translucent palette brushes from theme resources, with fixed
        /// fallbacks; the translucent fallbacks use alpha 204 of 255. A second call does nothing
        /// once SolidColors is filled.
        /// </summary>
        public void InitColor()
        {
            if (SolidColors.Count != 0)
                return;

            SolidColors.Add(ResourceDictionaryManager.GetResourceObj("ScheduleColor1", (SolidColorBrush)null) ?? new SolidColorBrush(Color.FromArgb(255, 7, 179, 179)));
            SolidColors.Add(ResourceDictionaryManager.GetResourceObj("ScheduleColor2", (SolidColorBrush)null) ?? new SolidColorBrush(Color.FromArgb(255, 228, 191, 3)));
            SolidColors.Add(ResourceDictionaryManager.GetResourceObj("ScheduleColor3", (SolidColorBrush)null) ?? new SolidColorBrush(Color.FromArgb(255, 75, 133, 250)));
            SolidColors.Add(ResourceDictionaryManager.GetResourceObj("ScheduleColor4", (SolidColorBrush)null) ?? new SolidColorBrush(Color.FromArgb(255, 245, 132, 20)));
            SolidColors.Add(ResourceDictionaryManager.GetResourceObj("ScheduleColor5", (SolidColorBrush)null) ?? new SolidColorBrush(Color.FromArgb(255, 31, 181, 31)));
            SolidColors.Add(ResourceDictionaryManager.GetResourceObj("ScheduleColor6", (SolidColorBrush)null) ?? new SolidColorBrush(Color.FromArgb(255, 200, 78, 224)));

            OpcSolidColors.Add(ResourceDictionaryManager.GetResourceObj("ScheduleColorOpc1", (SolidColorBrush)null) ?? new SolidColorBrush(Color.FromArgb(204, 203, 245, 245)));
            OpcSolidColors.Add(ResourceDictionaryManager.GetResourceObj("ScheduleColorOpc2", (SolidColorBrush)null) ?? new SolidColorBrush(Color.FromArgb(204, 250, 242, 205)));
            OpcSolidColors.Add(ResourceDictionaryManager.GetResourceObj("ScheduleColorOpc3", (SolidColorBrush)null) ?? new SolidColorBrush(Color.FromArgb(204, 215, 227, 250)));
            OpcSolidColors.Add(ResourceDictionaryManager.GetResourceObj("ScheduleColorOpc4", (SolidColorBrush)null) ?? new SolidColorBrush(Color.FromArgb(204, 250, 230, 210)));
            OpcSolidColors.Add(ResourceDictionaryManager.GetResourceObj("ScheduleColorOpc5", (SolidColorBrush)null) ?? new SolidColorBrush(Color.FromArgb(204, 210, 250, 210)));
            OpcSolidColors.Add(ResourceDictionaryManager.GetResourceObj("ScheduleColorOpc6", (SolidColorBrush)null) ?? new SolidColorBrush(Color.FromArgb(204, 241, 220, 245)));
        }

        /// <summary>
        /// Negative indexes map to the first colour, and larger ones wrap around. For example,
        /// index 7 with six colours gives colour 1.
        /// </summary>
        public SolidColorBrush GetColorBrush(int index)
        {
            if (index < 0 || SolidColors.Count == 0)
            {
                index = 0;
            }

            return SolidColors[index % SolidColors.Count];
        }

        public SolidColorBrush GetColorBrushOpc(int index)
        {
            if (index < 0 || OpcSolidColors.Count == 0)
            {
                index = 0;
            }

            return OpcSolidColors[index % OpcSolidColors.Count];
        }

        #region CURD实际操作

        /// <summary>
        /// Returns whether the service stored the new relation.
        /// </summary>
        public static bool AddData(Schedule2Playlist data)
        {
            return NormalSingleton<Schedule2PlayListService>.Instance.AddScheduleRelation(data);
        }

        /// <summary>
        /// Saves the relation through the service; no result is reported to the caller.
        /// </summary>
        public static void UpdateData(Schedule2Playlist data)
        {
            NormalSingleton<Schedule2PlayListService>.Instance.UpdateScheduleRelation(data);
          
        }

        /// <summary>
        /// Only recomputes the schedule size; the database row was already removed by the delete
        /// command.
        /// </summary>
        public void DeleteData(Schedule2Playlist data)
        {
            // 约束已由删除命令从库中删去，这里只重算大小
            SetSize();
        }
        #endregion

        #region 拖拽时间轴到排期日媒区
        /// <summary>
        /// col is read as a minute offset and row as the 1-based day index. The relation runs from
        /// that minute for 1440 minutes less one second, so col 0 gives 00:00:00 to 23:59:59. Its
        /// cron is a seven-field one-off with fixed second, minute, hour, day, month and year and
        /// "?" for the weekday.
        /// </summary>
        private Schedule2Playlist SaveSPRelationOneDay(PlayListData data, int col, int row)
        {
            Schedule2Playlist relData = new Schedule2Playlist();
            relData.Uuid = Guid.NewGuid().ToString();
            relData.PlaylistUuid = data.Uuid;
            if (Schedule != null)
                relData.ScheduleUuid = Schedule.Uuid;
            relData.ConstraintName = data.Name;

            DateTime startTime = WeekDays[row - 1].AddMinutes(col);
            DateTime endTime = WeekDays[row - 1].AddMinutes(col + 1 * 1440);
            endTime = endTime.AddSeconds(-1);
            relData.ConstraintCron = $"{startTime.Second} {startTime.Minute} {startTime.Hour} {startTime.Day} {startTime.Month} ? {startTime.Year}";
            relData.ConstraintStartTime = DateTimeHelper.GetDateTime(startTime.ToString("yyyy-MM-dd"), startTime.ToString("HH:mm:ss"));
            relData.ConstraintEndTime = DateTimeHelper.GetDateTime(endTime.ToString("yyyy-MM-dd"), endTime.ToString("HH:mm:ss"));
            // 保存数据
            if (!AddData(relData))
            {
                NLogHelper.LogInfo("排期拖入节目保存数据库失败！");
            }
            Schedule?.RelationList?.Add(relData);
            SetChangeAction(relData);
            return relData;
        }
        #endregion

        /// <summary>
        /// Wires three callbacks on a relation. ChangeAction and DragChangeAction do nothing while
        /// isEditing is set, so redraws triggered by a rebuild do not recurse.
        /// </summary>
        private void SetChangeAction(Schedule2Playlist sp)
        {
            // Redraws the relation in place with the given marginIndex, saves the layout of all
            // seven columns, then saves the relation.
            sp.ChangeAction = (sp, marginIndex) =>
            {
                if (isEditing)
                {
                    return;
                }

                DrawOneScheduleToGrid(sp, marginIndex);

                for (int i = 1; i <= 7; i++)
                {
                    ControlOverlapOperate(i);
                }

                UpdateData(sp);
            };

            // After a segment of a relation is dragged, all of its day segments take that
            // segment's row and span, and each column's overlap order is rebuilt.
            sp.DragChangeAction = (sp) =>
            {
                if (isEditing)
                {
                    return;
                }

                // 获取新的项
                var list = Constriants.FindAll(r => r.RelData.Uuid == sp.Uuid);
                if (list == null || list.Count == 0)
                    return;

                // 避免多项，只获取第一项，目前两个只能相差一天
                ScheduleConstriant target = null;

                try
                {
                    // Picks the segment whose row stands out. Rows are taken distinct in list
                    // order. If only one segment sits at the first row, that segment wins;
                    // otherwise the first segment at the second row wins. For example, rows 600,
                    // 600, 540 pick 540, and 600, 540 picks 600. If all segments share one row,
                    // nothing is aligned.
                    List<int> rows = list.Select(r => Grid.GetRow(r)).Distinct().ToList();
                    var count = list.Count(r => Grid.GetRow(r) == rows[0]);
                    if (count == 1)
                    {
                        target = list.FirstOrDefault(r => Grid.GetRow(r) == rows[0]);
                    }
                    else if (rows.Count >= 2)
                    {
                        target = list.FirstOrDefault(r => Grid.GetRow(r) == rows[1]);
                    }

                    if (target == null)
                    {
                        return;
                    }
                }
                catch (Exception e)
                {
                    NLogHelper.LogError("拖动排期异常", e);
                }

                // 设置行齐整
                foreach (var item in list)
                {
                    Grid.SetRow(item, Grid.GetRow(target));
                    Grid.SetRowSpan(item, Grid.GetRowSpan(target));
                }

                // 按 col 归组，调用 GetOverlopCons(col) 获取同一列所有节目项，再找出该节目在此列的项所在的重叠组。
                for (int i = 1; i <= 7; i++)
                {
                    var overlappingConstriants = GetOverlopCons(i);

                    if (overlappingConstriants == null || overlappingConstriants.Count == 0)
                    {
                        ControlOverlapOperate(i);
                        continue;
                    }

                    // In a column holding one of the relation's segments, the segment and the
                    // items overlapping it are numbered by ConstraintPriority.
                    // ControlOverlapOperate then renumbers and saves the column.
                    var tempCons = list.Find(r => Grid.GetColumn(r) == i);

                    if (tempCons != null)
                    {
                        // 构建重叠组
                        var group = FindGroupContainingTarget(overlappingConstriants, tempCons);
                        group.Add(tempCons);

                        // 排序
                        var orderedCons = group.OrderBy(r => r.RelData.ConstraintPriority).ToList();

                        // 设置组内项MarginIndex
                        var index = 0;
                        foreach (var item in orderedCons)
                        {
                            item.ConstriantParm.MarginIndex = index++;
                        }
                    }

                    // 重建重叠组外的项
                    ControlOverlapOperate(i);
                }
            };

            // Recomputes the size, then removes every segment of the relation from the grid and
            // the list. Only the first segment's column has its layout rebuilt.
            sp.DeleteAction = (sp) =>
            {
                DeleteData(sp);
                if (EditGrid is null)
                {
                    return;
                }

                if (Constriants != null)
                {
                    // 避免删除项删除一半，此时应该移除所有Constriants而不是查询Col
                    List<ScheduleConstriant> targets = Constriants.FindAll(r => r.RelData.Uuid == sp.Uuid);
                    if (targets == null || targets.Count == 0)
                        return;

                    int col = Grid.GetColumn(targets[0]);
                    targets.ForEach(r => { EditGrid.Children.Remove(r); });
                    targets.ForEach(r => { Constriants.Remove(r); });
                    // 重置col 
                    ControlOverlapOperate(col);
                }
            };
        }

        #region 拖动排期item至时间轴需要
        /// <summary>
        /// Set by the thumb DragDelta handlers and cleared in their DragCompleted finally blocks.
        /// BuildSchedulingItem reads it to switch to UpDownDrag mode.
        /// </summary>
        public bool isUpDownDrag { get; set; }
        #endregion
    }
}
