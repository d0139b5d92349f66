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
    }
}
