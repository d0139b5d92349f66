/*
 * A table row linking one insert-play to one schedule by their uuids, keyed by its own Uuid.
 */
using System.ComponentModel.DataAnnotations;
using DB.DAL.DBModels;

namespace Brireria.Core.Program.Models.Entity;

/// <summary>
/// InsertPlay2Schedule 表：插播与排期的关联
/// </summary>
public class InsertPlay2ScheduleEntity : DBBaseEntity
{
    [Key]
    public string Uuid { get; set; }

    public string InsertPlayUuid { get; set; }

    public string ScheduleUuid { get; set; }
}
