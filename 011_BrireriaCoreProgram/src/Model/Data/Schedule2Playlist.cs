using Brireria.Base.Uitls.Models;

namespace Brireria.Core.Program.Model.Data
{
    /// <summary>
    /// 排期里的一条节目约束
    /// </summary>
    public class Schedule2Playlist : ViewModelBase
    {
        public string Uuid { get; set; }

        public string ScheduleUuid { get; set; }

        public string PlaylistUuid { get; set; }

        /// <summary>
        /// 约束名（排期里显示的节目名）
        /// </summary>
        public string ConstraintName { get; set; }

        /// <summary>
        /// 发布时按优先级编的约束id
        /// </summary>
        public int ConstraintId { get; set; }

        public int ConstraintPriority { get; set; }

        /// <summary>
        /// 起止时间，协议格式 yyyy-MM-ddTHH:mm:ssZ+08:00
        /// </summary>
        public string ConstraintStartTime { get; set; }

        public string ConstraintEndTime { get; set; }

        /// <summary>
        /// 播放日的 cron 表达式
        /// </summary>
        public string ConstraintCron { get; set; }

        /// <summary>
        /// 是否全天
        /// </summary>
        public bool ConstraintIsCheckAllDay { get; set; }
    }
}
