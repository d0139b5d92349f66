/*
 * Holds one playlist constraint in a schedule, plus the week-calendar state for drawing it.
 * Assigning either time string calls OnTimeChanged, which reports to the calendar through one of
 * two callbacks chosen by IsDrag. The view-state members have no JSON attributes.
 */
using System;
using Brireria.Base.Uitls.Models;

namespace Brireria.Core.Program.Model.Data
{
    /// <summary>
    /// 排期里的一条节目约束
    /// </summary>
    public class Schedule2Playlist : ViewModelBase
    {
        /// <summary>
        /// Id of this constraint row.
        /// </summary>
        public string Uuid { get; set; }

        /// <summary>
        /// Uuid of the schedule that owns this constraint.
        /// </summary>
        public string ScheduleUuid { get; set; }

        /// <summary>
        /// Uuid of the program that is played.
        /// </summary>
        public string PlaylistUuid { get; set; }

        /// <summary>
        /// 约束名（排期里显示的节目名）
        /// </summary>
        public string ConstraintName { get; set; }

        /// <summary>
        /// 发布时按优先级编的约束id
        /// </summary>
        public int ConstraintId { get; set; }

        /// <summary>
        /// Priority used when ConstraintId is numbered.
        /// </summary>
        public int ConstraintPriority { get; set; }

        /// <summary>
        /// 起止时间，协议格式 yyyy-MM-ddTHH:mm:ssZ+08:00
        /// </summary>
        public string ConstraintStartTime { get => _constraintStartTime; set { _constraintStartTime = value; OnTimeChanged(); } }

        /// <summary>
        /// Any assignment calls OnTimeChanged, even one with an unchanged value, because there is
        /// no equality check.
        /// </summary>
        public string ConstraintEndTime { get => _constraintEndTime; set { _constraintEndTime = value; OnTimeChanged(); } }

        /// <summary>
        /// Backing fields set directly, without SetProperty, so a time edit only fires the calendar
        /// callbacks.
        /// </summary>
        private string _constraintStartTime;
        private string _constraintEndTime;

        /// <summary>
        /// 周历改了时间：拖动中（IsDrag）对齐该节目各天的段，否则按所在的道重绘
        /// </summary>
        private void OnTimeChanged()
        {
            // During a drag only DragChangeAction runs. Otherwise ChangeAction runs with the
            // current MarginIndex. A null callback is skipped, so times assigned before the
            // actions are wired do nothing extra. Set MarginIndex before the times if it must
            // reach ChangeAction.
            if (IsDrag)
                DragChangeAction?.Invoke(this);
            else
                ChangeAction?.Invoke(this, MarginIndex);
        }

        /// <summary>
        /// 播放日的 cron 表达式
        /// </summary>
        public string ConstraintCron { get; set; }

        /// <summary>
        /// 是否全天
        /// </summary>
        public bool ConstraintIsCheckAllDay { get; set; }

        // 以下为排期编辑区（周历）的显示状态，不存库

        private bool _isSelected;
        /// <summary>
        /// View-state backing fields, set only through SetProperty.
        /// </summary>
        private object _selectedBrush;
        private object _normalBrush;
        private double _columnWidth;

        /// <summary>
        /// Selection state in the calendar.
        /// </summary>
        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

        /// <summary>
        /// 选中时的颜色（WPF 画刷）
        /// </summary>
        public object SelectedBrush { get => _selectedBrush; set => SetProperty(ref _selectedBrush, value); }

        /// <summary>
        /// Colour used when not selected (a WPF brush, held as object).
        /// </summary>
        public object NormalBrush { get => _normalBrush; set => SetProperty(ref _normalBrush, value); }

        /// <summary>
        /// 颜色序号，-1 为未分配
        /// </summary>
        public int SelectClrIndex { get; set; } = -1;

        /// <summary>
        /// 同列重叠时所在的道
        /// </summary>
        public int MarginIndex { get; set; }

        /// <summary>
        /// 日列宽度（像素）
        /// </summary>
        public double ColumnWidth { get => _columnWidth; set => SetProperty(ref _columnWidth, value); }

        /// <summary>
        /// The program this constraint points to, kept in memory only.
        /// </summary>
        public PlayListData PlayListModel { get; set; }

        /// <summary>
        /// Must be true before the times are assigned for the drag callback to be used.
        /// </summary>
        public bool IsDrag { get; set; }

        /// <summary>
        /// 约束改了（参数为道序号）后重绘
        /// </summary>
        public Action<Schedule2Playlist, int> ChangeAction { get; set; }

        /// <summary>
        /// Called instead of ChangeAction while IsDrag is true.
        /// </summary>
        public Action<Schedule2Playlist> DragChangeAction { get; set; }

        /// <summary>
        /// Callback for removing this constraint from the calendar.
        /// </summary>
        public Action<Schedule2Playlist> DeleteAction { get; set; }
    }
}
