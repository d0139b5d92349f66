/*
 * Reads and writes the links between a schedule and its programs. Each link carries the constraint
 * under which a program plays in that schedule: name, priority, start and end time, cron and the
 * all-day flag. Two private mappers copy data objects and entities field by field, one in each
 * direction. A field added to either type must be added to both mappers, or it is dropped when
 * saving or loading. Links can be deleted one at a time by link Uuid, or all at once by schedule
 * Uuid.
 */
using Brireria.Core.Program.DbAccess.DataAccess;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Entity;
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
        // Filters on ScheduleUuid, so the result is an empty list when the schedule has no links.
        return _dataAccess.Select(x => x.ScheduleUuid == scheduleUuid).Select(ToSchedule2Playlist).ToList();
    }

    public bool AddScheduleRelation(Schedule2Playlist data)
    {
        // The insert counts as successful when the data access returns a non-null value.
        return _dataAccess.Insert(ToEntity(data)) != null;
    }

    public bool ModifyScheduleRelation(Schedule2Playlist data)
    {
        return _dataAccess.Update(ToEntity(data));
    }

    public bool DeleteScheduleRelation(string uuid)
    {
        return _dataAccess.Delete(x => x.Uuid == uuid);
    }

    /// <summary>
    /// 删除某个排期的所有节目约束
    /// </summary>
    public bool DeleteScheduleRelations(string scheduleUuid)
    {
        // Removes every link whose ScheduleUuid matches, whatever playlist it points to.
        return _dataAccess.Delete(x => x.ScheduleUuid == scheduleUuid);
    }

    /// <summary>
    /// 排期里节目（各取自身大小）的总大小
    /// </summary>
    public long QueryScheduleFileSizeSum(string scheduleUuid)
    {
        // The sum is computed in the data access layer, not from the links loaded here.
        return _dataAccess.QueryScheduleFileSizeSum(scheduleUuid);
    }

    /// <summary>
    /// Mirror of ToEntity: both copy the same nine fields and must be kept in step.
    /// </summary>
    private static Schedule2Playlist ToSchedule2Playlist(Schedule2PlaylistEntity x) => new Schedule2Playlist
    {
        Uuid = x.Uuid,
        ScheduleUuid = x.ScheduleUuid,
        PlaylistUuid = x.PlaylistUuid,
        ConstraintName = x.ConstraintName,
        ConstraintPriority = x.ConstraintPriority,
        ConstraintStartTime = x.ConstraintStartTime,
        ConstraintEndTime = x.ConstraintEndTime,
        ConstraintCron = x.ConstraintCron,
        ConstraintIsCheckAllDay = x.ConstraintIsCheckAllDay,
    };

    private static Schedule2PlaylistEntity ToEntity(Schedule2Playlist x) => new Schedule2PlaylistEntity
    {
        Uuid = x.Uuid,
        ScheduleUuid = x.ScheduleUuid,
        PlaylistUuid = x.PlaylistUuid,
        ConstraintName = x.ConstraintName,
        ConstraintPriority = x.ConstraintPriority,
        ConstraintStartTime = x.ConstraintStartTime,
        ConstraintEndTime = x.ConstraintEndTime,
        ConstraintCron = x.ConstraintCron,
        ConstraintIsCheckAllDay = x.ConstraintIsCheckAllDay,
    };
}
