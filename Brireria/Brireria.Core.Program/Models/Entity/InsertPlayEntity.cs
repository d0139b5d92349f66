/*
 * A table row for one insert-play: its uuid key and name.
 */
using System.ComponentModel.DataAnnotations;
using DB.DAL.DBModels;

namespace Brireria.Core.Program.Models.Entity;

/// <summary>
/// InsertPlay 表：插播
/// </summary>
public class InsertPlayEntity : DBBaseEntity
{
    [Key]
    public string Uuid { get; set; }

    public string Name { get; set; }
}
