using Brireria.Base.Uitls.Models;
using System.Collections.Generic;

namespace Brireria.Core.Program.Model.Data
{
    /// <summary>
    /// 排期：名称与其中的节目约束
    /// </summary>
    public class ScheduleData : ViewModelBase
    {
        public int Id { get; set; }

        public string Uuid { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// 排期里的节目约束
        /// </summary>
        public List<Schedule2Playlist> RelationList { get; set; } = new List<Schedule2Playlist>();
    }
}
