/*
 * Stored form of a schedule: uuid key, name and resolution. Its constraints are separate rows that
 * carry its ScheduleUuid.
 */
using System.ComponentModel.DataAnnotations;
using DB.DAL.DBModels;

namespace Brireria.Core.Program.Models.Entity;

/// <summary>
/// Schedule 表：排期（节目单）
/// </summary>
public class ScheduleEntity : DBBaseEntity
{
    [Key]
    public string Uuid { get; set; }

    public string Name { get; set; }

    public double Width { get; set; }

    public double Height { get; set; }
}
