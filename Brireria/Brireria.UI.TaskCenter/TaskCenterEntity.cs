/*
 * A TaskCenter row for the Dapper data layer. TaskId carries [Key], which is what
 * QueryTaskByGuid's primary-key select matches.
 */
using System.ComponentModel.DataAnnotations;
using DB.DAL.DBModels;

namespace Brireria.UI.TaskCenter;

/// <summary>
/// TaskCenter 表：任务中心的任务与其内容（要发布的节目或排期的 JSON）
/// </summary>
public class TaskCenterEntity : DBBaseEntity
{
    [Key]
    public string TaskId { get; set; }

    public string TaskName { get; set; }

    public string DeviceSn { get; set; }

    public string TaskContent { get; set; }
}
