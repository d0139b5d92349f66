/*
 * A table row linking each device serial number, which is its primary key, to one program id and
 * program type.
 */
using System.ComponentModel.DataAnnotations;
using DB.DAL.DBModels;

namespace Brireria.Core.Device.DAL.DBModel;

/// <summary>
/// DeviceRelatedPrograms 表：设备（SN）最近关联的节目
/// </summary>
public class DeviceRelatedProgramsEntity : DBBaseEntity
{
    [Key]
    public string Sn { get; set; }

    public string ProgramId { get; set; }

    public int ProgramType { get; set; }
}
