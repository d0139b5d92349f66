using Brireria.Core.Program.DbAccess.DataAccess;
using Brireria.Core.Program.Model.Data;
using System.Collections.Generic;
using System.Linq;

namespace Brireria.Core.Program.Models;

/// <summary>
/// 排期与节目的关联（Schedule2Playlist 表）
/// </summary>
public class Schedule2PlaylistManager
{
    private readonly Schedule2PlaylistDataAccess _dataAccess = new Schedule2PlaylistDataAccess();

    /// <summary>
    /// 某个排期里的所有节目约束
    /// </summary>
    public List<Schedule2Playlist> QueryScheduleRelationsByScheduleUuid(string scheduleUuid)
    {
        return _dataAccess.Select(x => x.ScheduleUuid == scheduleUuid)
            .Select(x => new Schedule2Playlist
            {
                Uuid = x.Uuid,
                ScheduleUuid = x.ScheduleUuid,
                PlaylistUuid = x.PlaylistUuid,
                ConstraintName = x.ConstraintName,
            }).ToList();
    }
}
