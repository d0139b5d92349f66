/*
 * Stored form of one schedule constraint. It holds the same saved fields as Schedule2Playlist but
 * has no ConstraintId and none of the calendar view state.
 */
using System.ComponentModel.DataAnnotations;
using DB.DAL.DBModels;

namespace Brireria.Core.Program.Models.Entity;

/// <summary>
/// Schedule2Playlist 表：排期里的一条节目约束
/// </summary>
public class Schedule2PlaylistEntity : DBBaseEntity
{
    [Key]
    public string Uuid { get; set; }

    public string ScheduleUuid { get; set; }

    public string PlaylistUuid { get; set; }

    /// <summary>
    /// 约束名（排期里显示的节目名）
    /// </summary>
    public string ConstraintName { get; set; }

    public int ConstraintPriority { get; set; }

    /// <summary>
    /// Kept as the protocol text and not parsed into dates.
    /// </summary>
    public string ConstraintStartTime { get; set; }

    public string ConstraintEndTime { get; set; }

    public string ConstraintCron { get; set; }

    public bool ConstraintIsCheckAllDay { get; set; }
}
