/*
 * Data access for schedule-to-playlist link rows, with one query that sums the ownfilesize of a
 * schedule's linked playlists.
 */
using System.Linq;
using Brireria.Core.Program.Models.Entity;
using Brireria.Base.DB.DAL.DapperData;

namespace Brireria.Core.Program.DbAccess.DataAccess
{
    public class Schedule2PlaylistDataAccess : DataAccessBase<Schedule2PlaylistEntity>
    {
        /// <summary>
        /// COALESCE makes a schedule with no linked playlists return 0 rather than null.
        /// </summary>
        public long QueryScheduleFileSizeSum(string scheduleUuid) =>
            QueryBySql<long>(@"
SELECT COALESCE(SUM(p.ownfilesize), 0)
FROM Schedule2Playlist r
JOIN Playlist p ON p.uuid = r.PlaylistUuid
WHERE r.ScheduleUuid = @ScheduleUuid;",new { ScheduleUuid = scheduleUuid}, null).FirstOrDefault();
    }
}
