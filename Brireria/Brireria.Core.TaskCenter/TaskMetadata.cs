using brireria.Core.Device.Model.Device;

namespace Brireria.Core.TaskCenter;

/// <summary>
/// 任务中心里的一个发布任务。任务内容存在 TaskCenterDB 的同 TaskId 行里。
/// </summary>
public class TaskMetadata
{
    public string TaskId { get; set; }

    /// <summary>
    /// 一次发布的事务号；同一事务的任务组成一个任务组
    /// </summary>
    public string TransactionId { get; set; }

    /// <summary>
    /// 节目或排期的名称
    /// </summary>
    public string TaskName { get; set; }

    public string DeviceSn { get; set; }

    /// <summary>
    /// 发布到的设备
    /// </summary>
    public DeviceModel DeviceModel { get; set; }

    public CustomTaskStatus TaskStatus { get; set; } = CustomTaskStatus.Waiting;

    /// <summary>
    /// 进度 0–100
    /// </summary>
    public int Progress { get; set; }

    /// <summary>
    /// 执行器报告的文案（出错原因等）
    /// </summary>
    public string? Message { get; set; }

    /// <summary>
    /// 取消任务用
    /// </summary>
    public CancellationTokenSource? Cts { get; set; }
}
