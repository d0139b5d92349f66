/*
 * A thin service over Schedule2PlaylistManager that adds, updates and deletes one
 * schedule-to-playlist constraint. Each call passes straight to the manager and returns its
 * result.
 */
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;

namespace Brireria.Bll.Schedule
{
    /// <summary>
    /// 排期里节目约束的保存
    /// </summary>
    public class Schedule2PlayListService : NormalSingleton<Schedule2PlayListService>
    {
        public bool AddScheduleRelation(Schedule2Playlist data)
        {
            return NormalSingleton<Schedule2PlaylistManager>.Instance.AddScheduleRelation(data);
        }

        public bool UpdateScheduleRelation(Schedule2Playlist data)
        {
            return NormalSingleton<Schedule2PlaylistManager>.Instance.ModifyScheduleRelation(data);
        }

        /// <summary>
        /// 删除一条节目约束，空 uuid 不删
        /// </summary>
        public bool DeleteScheduleRelation(string uuid)
        {
            // Null or empty uuids are rejected here and never reach the manager.
            if (string.IsNullOrEmpty(uuid))
            {
                return false;
            }
            return NormalSingleton<Schedule2PlaylistManager>.Instance.DeleteScheduleRelation(uuid);
        }
    }
}
