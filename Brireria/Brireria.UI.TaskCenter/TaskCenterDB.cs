using Brireria.Base.DB.DAL.DapperData;

namespace Brireria.UI.TaskCenter;

/// <summary>
/// 任务中心的任务行（TaskCenter 表）
/// </summary>
public class TaskCenterDB : DataAccessBase<TaskCenterEntity>
{
    /// <summary>
    /// 按任务号取任务行，没有时为 null
    /// </summary>
    public TaskCenterEntity QueryTaskByGuid(string taskId)
    {
        return SelectByPrimaryKey(taskId);
    }
}
